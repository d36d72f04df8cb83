/*
 * Defines a contract for entities that expose a read-write deleted flag.
 */
namespace JobEstimation.Common
{
    public interface IDeletableEntity
    {
        bool IsDeleted { get; set; }
    }
}
