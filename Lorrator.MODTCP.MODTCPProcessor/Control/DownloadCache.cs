/*
 * Remembers which timestamp and test-number pairs have been seen, packing each pair into one
 * 64-bit key. Downloaded tests only for presence; the stored value is not read back.
 */
using System.Collections.Generic;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
	internal class DownloadCache
	{
		private Dictionary<ulong, int> cache;

		public DownloadCache()
		{
			cache = new Dictionary<ulong, int>();
		}

		public void Add(uint timestamp, int testNumber)
		{
			ulong key = Key(timestamp, testNumber);
			cache[key] = testNumber;
		}

		public bool Downloaded(uint timestamp, int testNumber)
		{
			ulong key = Key(timestamp, testNumber);
			int value;

			return cache.TryGetValue(key, out value);
		}

		ulong Key(uint timestamp, int testNumber)
		{
			// The timestamp fills the low 32 bits and the test number the high 32; for example,
			// timestamp 5 with test 2 gives 0x0000000200000005.
			return ((ulong)timestamp | ((ulong)testNumber << 32));
		}
	}
}
