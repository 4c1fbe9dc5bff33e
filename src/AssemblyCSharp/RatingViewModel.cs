/*
 * Holds a level identifier paired with an integer rating value.
 */
namespace AssemblyCSharp
{
    public class RatingViewModel
    {
        public string LevelId { get; set; }
        public int Rate { get; set; }
    }
}
