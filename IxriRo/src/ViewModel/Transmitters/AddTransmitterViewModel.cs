/*
 * Adds a transmitter. AcceptEnable requires a nonzero ID that none of the given transmitters uses,
 * and Send calls TransmitterAdded.
 */
using System.Collections.Generic;
using System.Linq;
using IxriRo.Model;
using IxriRo.Protocols.ServerConfigurator;

namespace IxriRo.ViewModel.Transmitters
{
    /// <summary>
    /// Новый передатчик: номер задает оператор, он должен быть не 0 и не занят
    /// </summary>
    public class AddTransmitterViewModel : TransmitterEditViewModel
    {
        private IEnumerable<TransmitterInfoModel> Transmitters { get; }

        public AddTransmitterViewModel(IServerConfigurator configProtocol, IEnumerable<TransmitterInfoModel> transmitters)
            : base(configProtocol)
        {
            Transmitters = transmitters;
        }

        /// <summary>
        /// Evaluated against the sequence on every read. For example, with IDs 1 and 2 taken, ID 2
        /// is rejected and ID 3 accepted.
        /// </summary>
        public override bool AcceptEnable => ID > 0 && Transmitters.All(t => t.ID != ID);

        protected override bool Send(TransmitterInfoModel transmitter, out string error) =>
            ConfigProtocol.TransmitterAdded(transmitter, out error);
    }
}
