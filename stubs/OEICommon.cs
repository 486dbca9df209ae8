// Stand-in for the maker's common library: the telemetry message that AnalyticsManager fills.
using System.Collections.Generic;

namespace OEICommon
{
	public class TeleMsg
	{
		public struct FIELDstr
		{
			public string Name;
			public string Str;
		}

		public struct FIELDint
		{
			public string Name;
			public long Int;
		}

		public struct FIELDdbl
		{
			public string Name;
			public double Dbl;
		}

		public uint ID;
		public uint Version;
		public string Name;
		public List<FIELDstr> Strs = new List<FIELDstr>();
		public List<FIELDint> Ints = new List<FIELDint>();
		public List<FIELDdbl> Dbls = new List<FIELDdbl>();

		public void Clear()
		{
			ID = 0;
			Version = 0;
			Name = null;
			Strs.Clear();
			Ints.Clear();
			Dbls.Clear();
		}
	}
}
