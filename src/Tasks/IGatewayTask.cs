#region Using


#endregion

namespace SelraNia.EmailGateway.Logic.Tasks {
    /// <summary>
    /// Defines the interface for the mail gateway task.
    /// </summary>
    public interface IGatewayTask {
        string Name { get; }
        GatewayOptions Options { get; }
        bool Busy { get; }
        void Configure(GatewayOptions options);
        void Run();
    }
}
