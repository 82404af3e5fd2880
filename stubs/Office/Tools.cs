// Stand-in for the VSTO runtime libraries (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook,
// Microsoft.VisualStudio.Tools.Applications.Runtime), which no registry serves here. It holds only
// what src/ calls; the host stand-in (stubs/Host) plays the VSTO loader through these members.
using System;
using System.ComponentModel;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { Index = index; }
        public int Index { get; }
    }
}

namespace Microsoft.Office.Tools
{
    public interface IHostItemProvider
    {
        object GetHostObject(Type primaryType, string primaryCookie);
    }

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object component);
        void StartCaching(object component, string memberName);
        void StopCaching(object component, string memberName);
        bool IsCached(object component, string memberName);
        bool NeedsFill(object component, string memberName);
    }

    /// <summary>The add-in's task panes: the add-in creates none, so this only follows the init protocol.</summary>
    public class CustomTaskPaneCollection : ISupportInitialize, IDisposable
    {
        public void BeginInit() { }
        public void EndInit() { }
        public void Dispose() { }
    }

    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider,
            string primaryCookie, string identifier, object containerComponent);
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory : Microsoft.Office.Tools.Factory { }

    /// <summary>Base of the add-in class. The loader calls, in VSTO's order: Initialize, InitializeDataBindings,
    /// FinishInitialization (which raises Startup through OnStartup), then CreateRibbonExtensibilityObject,
    /// and OnShutdown on the way out.</summary>
    public abstract class OutlookAddInBase : Component, ISupportInitialize
    {
        private readonly IServiceProvider serviceProvider;
        private readonly string primaryCookie;

        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.serviceProvider = serviceProvider;
            this.primaryCookie = primaryCookie;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected Microsoft.Office.Tools.ICachedDataProvider DataHost
        {
            get { return serviceProvider?.GetService(typeof(Microsoft.Office.Tools.ICachedDataProvider)) as Microsoft.Office.Tools.ICachedDataProvider; }
        }

        protected T GetHostItem<T>(Type type, string cookie)
        {
            var provider = serviceProvider?.GetService(typeof(Microsoft.Office.Tools.IHostItemProvider)) as Microsoft.Office.Tools.IHostItemProvider;
            return provider == null ? default(T) : (T)provider.GetHostObject(type, cookie);
        }

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        protected virtual void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() { return null; }

        public void BeginInit() { }
        public void EndInit() { }
    }
}
