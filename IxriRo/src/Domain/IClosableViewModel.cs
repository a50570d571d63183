using System;

namespace IxriRo.Domain
{
    /// <summary>
    /// Описывает интерфейс ViewModel, которую можно закрыть
    /// </summary>
    #pragma warning disable CS1591
    public interface IClosableViewModel : IViewModel
    #pragma warning restore CS1591
    {
        #region Событие о запросе закрыть окно с ViewModel
        /// <summary>
        /// Событие о запросе закрыть окно с ViewModel
        /// </summary>
        event EventHandler ClosingRequest;        
        #endregion

        /// <summary>
        /// Результат диалога, если окно предполагает открытие в режиме диалога, иначе <see cref="DialogResult"/> будет <b>null</b>, 
        /// <para>также он будет null пока не будет произведено закрытие диалога или окна</para>
        /// </summary>
        bool? DialogResult {get;}
    }
}
