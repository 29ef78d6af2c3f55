/*
 * Contract a plugin class implements: it is started with a PluginHelper, then stopped.
 */
namespace Express_Core_Interfaces
{
    public interface IExpressPlugin
    {
        void StartPlugin(PluginHelper helper);

        void StopPlugin();
    }
}
