// Stand-in for the host's bridge assembly CtxUtilsCli.
namespace CtxUtilsCli
{
    public interface ICtxUtilsLoggerDelegateCli
    {
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
