namespace zalnotec.BLE
{
    /*
     * How much the radio reports of its work, from nothing to everything.
     */
    public enum Verbosity
    {
        None,
        Error,
        Warning,
        Info,
        Debug
    }
}
