/*
 * Pairs an ink stroke with a begin index and an end index.
 */
namespace InkPointErase
{
	public class StrokeSegment
	{
		public int BeginIndex;
		public int EndIndex;

		public System.Windows.Ink.Stroke Stroke { get; set; }
	}
}
