/*
 * Declares printer action and backend enums; each member takes an implicit integer value, counting
 * from zero in listed order.
 */
namespace LorriTor
{
    public enum PrinterAction
    {
        Pause,
        Check,
        Align,
        RecordZero,
        Start,
        Resume,
        Skip,
        Home,
        Speed,
        AlignNear,
    }

    public enum PrinterBackend
    {
        Plugin,
        ProgrammableBlock,
    }
}
