using System.Collections.Generic;

namespace GraphComponent.Signal
{
	/// <summary>
	/// This Event is fired to set The additional Bytes to the header-File.
	/// </summary>
	public delegate void delegOnNeedAdditionalInfoForHeader(List<byte> exInfo);
}
