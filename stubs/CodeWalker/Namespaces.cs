// Stand-in for the CodeWalker library: namespaces that WelreTo.Core imports and from which it
// uses nothing of its own (CodeWalker, CodeWalker.World).
namespace CodeWalker { internal static class NamespaceMarker { } }
namespace CodeWalker.World { internal static class NamespaceMarker { } }
