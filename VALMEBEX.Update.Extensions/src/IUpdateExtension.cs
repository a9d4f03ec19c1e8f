namespace VALMEBEX.Update.Extensions
{
    /// <summary>
    /// The contract the update tool finds through MEF, shows by Name and runs with Run.
    /// </summary>
    public interface IUpdateExtensionV1
    {
        string Name { get; }

        bool RunOnce { get; }

        bool Run(IExtensionsLogger log, string connectionString);
    }

    public interface IUpdateExtension : IUpdateExtensionV1
    {
    }

    public interface IExtensionsLogger
    {
        void LogStart(string message);

        void LogProgress(string message);

        void LogEnd(string message);
    }
}
