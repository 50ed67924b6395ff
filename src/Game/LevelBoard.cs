/// <summary>
/// Abstract MusicBoard subclass passing board and skin descriptions straight to the base.
/// </summary>
public abstract class LevelBoard : MusicBoard
{
    public LevelBoard(BoardDescription description, GameSkinDescription skinDescription)
        : base(description, skinDescription)
    {
    }
}
