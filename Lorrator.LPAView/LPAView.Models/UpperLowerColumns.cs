/*
 * Holds two untyped values, Upper and Lower, with no behaviour of its own.
 */
namespace LPAView.Models
{
    public class UpperLowerColumns
    {
        public object Upper { get; set; }
        public object Lower { get; set; }

    }
}
