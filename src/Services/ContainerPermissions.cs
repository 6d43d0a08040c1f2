/*
 * Flags for adding, editing and deleting items in a container.
 */
namespace Elsatra.Services;

public record ContainerPermissions(bool CanAddItems, bool CanEditItems, bool CanDeleteItems)
{
    /// <summary>
    /// One shared instance that grants all three actions.
    /// </summary>
    public static readonly ContainerPermissions Permissive = new(true, true, true);
}
