/*
 * Holds one remote call's method name and argument array; it is the payload that is compressed,
 * encrypted and sent as each command body.
 */
using System;

namespace RemoteCommandHelper
{
	/// <summary>
	/// Summary description for CCommandData.
	/// </summary>
	[Serializable]
	public class CCommandData
	{
		public String m_sMethodName;
		public object[] m_Arguments;
		public CCommandData()
		{
			
		}
	}
}
