// Stands in for the EasyHook library (the Explorer hook that calls winhook.HookService), not served here.
// The project's files call none of its members: 010_bratevio/src/Util.cs imports the namespace
// (`using EasyHook;`) and uses nothing from it, and 010_bratevio/src/winhook/HookService.cs uses no EasyHook
// type. A namespace exists only through a type, so this one holds a single empty type; it is internal so
// that it adds no name to the files that import the namespace.
namespace EasyHook
{
    internal static class EasyHookNamespace
    {
    }
}
