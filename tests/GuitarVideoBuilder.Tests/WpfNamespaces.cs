// ProjectFile.cs names these WPF namespaces in its usings; without WPF they are declared empty so
// it compiles as it is.
namespace System.Windows.Controls { }
namespace System.Windows.Media { }
