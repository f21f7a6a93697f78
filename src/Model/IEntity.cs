/*
 * Gives any entity a name that can be both read and changed.
 */
namespace Zalnovel.Model
{
    public interface IEntity
    {
        string Name { get; set; }
    }
}
