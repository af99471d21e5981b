namespace FiveOrdealsAccess.Sheet {
    // One floor of the maze as MazeNav reads it: squares by x east and y north, edges by
    // direction 0 north, 1 east, 2 south, 3 west.
    public interface IMaze {
        // Squares on a side; the floor wraps around.
        int Size { get; }
        // The raw edge code on one side of a square.
        int Edge(int x, int y, int dir);
        // What sits on a square, one of MazeNav's Place kinds.
        int Place(int x, int y);
        // The square's message text, or null.
        string Label(int x, int y);
        // Where the square leads, as speech, or null.
        string Target(int x, int y);
        // Whether Explored can be asked at all.
        bool HasExplored { get; }
        /// <summary>
        /// Whether the party has seen this square; only meaningful when HasExplored is true.
        /// </summary>
        bool Explored(int x, int y);
        /// <summary>
        /// Whether this square lies in a dark zone.
        /// </summary>
        bool Dark(int x, int y);
        // A door that refused the party, from this square in this direction.
        bool Refused(int x, int y, int dir);
    }
}
