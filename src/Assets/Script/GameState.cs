namespace Assets.Script
{
    public enum GameState
    {
        Admin, Lineup, Calculation, Race, Brake, Score
    }
}
