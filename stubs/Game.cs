// Stand-in for the game client Game.exe: records in its working directory that it was started.
class Game
{
    static void Main()
    {
        System.IO.File.WriteAllText("game_started.txt", System.DateTime.Now.ToString());
    }
}
