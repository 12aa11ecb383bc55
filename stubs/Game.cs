// Stand-in for the game: only the round state that the plug-in reads.
public class StartOfRound
{
    public static StartOfRound Instance;
    public bool shipHasLanded;
}
