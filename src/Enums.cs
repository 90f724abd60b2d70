/*
 * Three small option sets used elsewhere: SortMode, OldAction and ButtonLook.
 */
namespace FolderOrg
{
    internal enum SortMode { Type, Day, Month, TypeMonth }
    internal enum OldAction { Move, Recycle, Keep }
    internal enum ButtonLook { Native, Accent, Outline, Soft }
}
