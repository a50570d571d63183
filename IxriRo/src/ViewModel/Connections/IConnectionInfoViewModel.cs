/*
 * Read-only view of a connection: its ID, type and protocol names, real running state, description
 * and usage flag.
 */
namespace IxriRo.ViewModel.Connections
{
    interface IConnectionInfoViewModel
    {
        uint ID { get; }

        string ConnectionType { get; }

        string ProtocolType { get; }

        bool IsStartedReal { get; }

        string Description { get; }

        bool IsUsed { get; }
    }
}
