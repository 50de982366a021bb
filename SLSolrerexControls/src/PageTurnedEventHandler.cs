namespace SLSolrerexControls
{
    /// <summary>
    /// Raised by UCBook after a turn: the 1-based page numbers of the spread now open, that is
    /// 2s and 2s+1 for sheet s.
    /// </summary>
    public delegate void PageTurnedEventHandler(int leftPageIndex, int rightPageIndex);
}
