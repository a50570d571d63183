using IxriRo.Domain;
using IxriRo.Model;

namespace IxriRo.ViewModel.Transmitters
{
    /// <summary>
    /// Состояние передатчика только для просмотра; следует изменениям, которые присылает сервер
    /// </summary>
    public class ShowTransmitterInfoViewModel : IViewModel
    {
        public TransmitterInfoModel Transmitter { get; }

        public ShowTransmitterInfoViewModel(TransmitterInfoModel transmitter)
        {
            Transmitter = transmitter;
        }
    }
}
