namespace kabala.sdk {
    /// <summary>
    /// Bit flags that combine with bitwise OR; e.g. tree plus search is 10.
    /// </summary>
    public enum KabalaSpaceflag : long {
        // 0 filters nothing: KabalaSession.listspaces returns every space.
        All = 0,
        SPACEFLAG_ALL = All,
        SHOWONDISKDRIVER = 1,
        SHOWONTREE = 2,
        SHOWONDIALOG = 4,
        SHOWONSEARCH = 8
    }
}
