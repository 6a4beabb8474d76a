/*
 * Stages of a breathalyzer test, from start through blowing to result, plus Undefined and Error.
 */
namespace ObviVik.Devices
{
    public enum States
    {
        Undefined,
        Started,
        WaitingMouthPiece,
        PreHeating,
        ReadyToBlow,
        Blowing,
        Analyze,
        Result,
        Error
    }
}
