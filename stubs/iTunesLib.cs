// Stand-in for iTunes' COM library (iTunesLib): iTunes is a host program that can't be had here.
// UpdateIPod() does nothing; the iPod itself is never connected on this machine.
namespace iTunesLib
{
	/// <summary>
	/// Creating this starts no iTunes, unlike the COM class.
	/// </summary>
	public class iTunesAppClass
	{
		public void UpdateIPod()
		{
		}
	}
}
