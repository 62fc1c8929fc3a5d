/*
 * Choices for what the app shows and when it changes it.
 */
namespace CyteTec.WallChanger;

public enum Mode
{
    Random,
    Latest
}

public enum ScheduleKind
{
    Every,
    DailyAt,
    LoginOnly
}
