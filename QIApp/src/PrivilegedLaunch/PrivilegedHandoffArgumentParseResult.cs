/*
 * A parse has three outcomes: not present, valid or invalid. Absent is another name for
 * NotPresent.
 */
namespace QI.App;

internal enum PrivilegedHandoffArgumentParseResult
{
    NotPresent,
    Absent = NotPresent,
    Valid,
    Invalid,
}
