/*
 * Web API method container holding the application wrapper; PluginMain creates it in Init.
 */
using ModuleShared;

namespace CommonCorePlugin
{
    public class WebMethods : WebMethodsBase
    {
        private readonly IApplicationWrapper app;

        public WebMethods(IApplicationWrapper app)
        {
            this.app = app;
        }
    }
}
