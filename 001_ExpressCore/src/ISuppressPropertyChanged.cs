/*
 * Contract for types exposing a read-write flag that governs property-change event suppression.
 */
namespace Express_Core
{
    public interface ISuppressPropertyChanged
    {
        bool SuppressPropertyChangedEvent { get; set; }
    }
}
