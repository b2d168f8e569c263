/*
 * Stage song choices, each pinned to an explicit value from 0 to 2.
 */
namespace MatchingFrenzy
{
    public enum SongSelection
    {
        Stage1 = 0,
        Stage2 = 1,
        Stage3 = 2
    }
}
