namespace Astrograph.Core
{
    /// <summary>
    /// How a field is typed. Text comes first: a plain <c>new Field(…)</c> leaves Kind at its
    /// zero value and means a plain text box.
    /// </summary>
    public enum FieldKind { Text, Choice, Date, Throw }
}
