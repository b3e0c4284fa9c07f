// Namespaces that files of the program import; the types that lived in them are declared in the
// global namespace in this tree.
namespace Cantabile.Host
{
}

namespace Cantabile.Host.ViewModels
{
}

namespace Cantabile.Host.Dialogs
{
}
