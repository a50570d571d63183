/*
 * Edits an existing transmitter. The constructor copies its fields into the base properties, and
 * Send calls TransmitterChanged.
 */
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;

namespace IxriRo.ViewModel.Transmitters
{
    /// <summary>
    /// Изменение передатчика: правится копия его полей, номер не меняется
    /// </summary>
    public class ChangeTransmitterViewModel : TransmitterEditViewModel
    {
        public ChangeTransmitterViewModel(IServerConfigurator configProtocol, TransmitterInfoModel transmitter)
            : base(configProtocol)
        {
            // Copied through the setters, so the base raises notifications for each field,
            // including AcceptEnable for ID.
            ID = transmitter.ID;
            Password = transmitter.Password;
            Description = transmitter.Description;
            SimNumOne = transmitter.SimNumOne;
            SimNumTwo = transmitter.SimNumTwo;
            Handled = transmitter.Handled;
        }

        /// <summary>
        /// There is no uniqueness check, since the ID already belongs to the transmitter being
        /// changed.
        /// </summary>
        public override bool AcceptEnable => ID > 0;

        protected override bool Send(TransmitterInfoModel transmitter, out string error) =>
            ConfigProtocol.TransmitterChanged(transmitter, out error);
    }
}
