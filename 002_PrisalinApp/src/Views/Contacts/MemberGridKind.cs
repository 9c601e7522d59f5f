namespace Prisalin.App.Views.Contacts;

/// <summary>Tile flavour.</summary>
public enum MemberGridKind
{
    /// <summary>
    /// Only Member stands for a contact; the other two are action tiles.
    /// </summary>
    Member,        // a contact tile
    Add,           // the add-member tile
    RemoveToggle,  // the remove-member tile
}
