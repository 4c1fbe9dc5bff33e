// Plain stand-in for the game's web API: the step number of an uploaded level, by breadth-first search.
using System.Collections.Generic;
using System.Linq;

namespace Api
{
    public static class Solver
    {
        static readonly Dictionary<string, int> Lengths = new Dictionary<string, int>
        {
            ["bc"] = 2, ["rc"] = 2, ["dbc"] = 2, ["yc"] = 2, ["bc2"] = 2, ["pc"] = 2, ["wb"] = 3, ["yb"] = 3, ["bb"] = 3,
        };

        /// <summary>
        /// Least number of moves (one car sliding any distance) until the horizontal car on row 2 has
        /// its front at x 5; -1 when there is no solution or the grid cannot be read.
        /// </summary>
        public static int StepNumber(string content)
        {
            // A car: x, y (its lowest cell), length, horizontal. A state: each car's position on its axis.
            var cars = new List<(int x, int y, int len, bool h)>();
            int target = -1;
            string[] rows = (content ?? "").Replace("\r", "").Split('\n');
            if (rows.Length < 6) return -1;
            for (int r = 0; r < 6; r++)
            {
                string[] cells = rows[r].Split('\t');
                for (int x = 0; x < cells.Length; x++)
                {
                    string[] p = cells[x].Trim().Split('-');
                    if (p[0] == "" || p[0] == "0") continue;
                    if (p.Length != 2 || !Lengths.TryGetValue(p[0], out int len) || (p[1] != "l" && p[1] != "r" && p[1] != "u" && p[1] != "d")) return -1;
                    bool h = p[1] == "l" || p[1] == "r";
                    if (h && 5 - r == 2 && (target < 0 || p[0] == "rc")) target = cars.Count;
                    cars.Add((x, 5 - r, len, h));
                }
            }
            string first = new string(cars.Select(c => (char)(c.h ? c.x : c.y)).ToArray());
            if (target < 0 || Fill(cars, first) == null) return -1;
            var seen = new HashSet<string> { first };
            var queue = new Queue<(string s, int d)>();
            queue.Enqueue((first, 0));
            while (queue.Count > 0)
            {
                var (s, d) = queue.Dequeue();
                if (s[target] + cars[target].len - 1 == 5) return d;
                bool[,] grid = Fill(cars, s);
                for (int i = 0; i < cars.Count; i++)
                {
                    var c = cars[i];
                    for (int dir = -1; dir <= 1; dir += 2)
                    {
                        for (int p = s[i] + dir; p >= 0 && p + c.len - 1 <= 5; p += dir)
                        {
                            int cell = dir < 0 ? p : p + c.len - 1;
                            if (c.h ? grid[cell, c.y] : grid[c.x, cell]) break;
                            char[] next = s.ToCharArray();
                            next[i] = (char)p;
                            string n = new string(next);
                            if (seen.Add(n)) queue.Enqueue((n, d + 1));
                        }
                    }
                }
            }
            return -1;
        }

        // Occupied cells [x, y] of a state; null when a car leaves the board or two cars overlap.
        static bool[,] Fill(List<(int x, int y, int len, bool h)> cars, string s)
        {
            var grid = new bool[6, 6];
            for (int i = 0; i < cars.Count; i++)
            {
                for (int k = 0; k < cars[i].len; k++)
                {
                    int x = cars[i].h ? s[i] + k : cars[i].x, y = cars[i].h ? cars[i].y : s[i] + k;
                    if (x > 5 || y > 5 || grid[x, y]) return null;
                    grid[x, y] = true;
                }
            }
            return grid;
        }
    }
}
