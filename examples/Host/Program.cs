namespace Host
{
    /// <summary>
    /// Starts the game with Kitbag loaded in the game folder given (./game by default), then reads
    /// one action a line and prints what the game shows after it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var world = new World(args.Length > 0 ? args[0] : "game");
            System.Console.Write(world.Started);
            for (string line; (line = System.Console.ReadLine()) != null;)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                System.Console.WriteLine("> " + line.Trim());
                System.Console.Write(world.Do(line));
            }
        }
    }
}
