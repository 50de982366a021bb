namespace SLSolrerexControls
{
    /// <summary>
    /// Supplies the pages of a UCBook. Item 0 is the cover; every item is a UIElement that the
    /// book puts on a page face. The book asks again on every turn and jump, so items may be
    /// added or removed after SetData.
    /// </summary>
    public interface IDataProvider
    {
        object GetItem(int index);
        int GetCount();
    }
}
