namespace IxriRo.Domain
{
    /// <summary>
    /// Общий интерфейс ViewModel окон приложения
    /// </summary>
    public interface IViewModel
    {
    }
}
