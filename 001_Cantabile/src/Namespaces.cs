// Namespaces that first-commit files import but whose types all live elsewhere.
namespace Cantabile.Util { }
namespace Cantabile.Core.ViewModels { }
namespace Cantabile.PluginAPI { }
namespace Cantabile.Helpers { }
namespace Cantabile.ReportingShims { }
namespace Cantabile.Runtime { }
namespace Cantabile.Service { }
namespace Cantabile.Service.UI { }
namespace Cantabile.Tools { }
