namespace Utils
{
	public delegate void ErrorCallback(Tracing.Entry Entry);

	public class General
	{
		/// <summary>
		/// The file extension, without the dot, for a MIME type that WebFetchRequest accepts;
		/// parameters such as "; charset=utf-8" are ignored, and any other type gives "".
		/// </summary>
		public static string MIME2Extension(string sMime)
		{
			switch (sMime.Split(';')[0].Trim().ToLower())
			{
				case "text/html":			return "html";
				case "text/plain":			return "txt";
				case "application/rtf":		return "rtf";
				case "application/msword":	return "doc";
				default:					return string.Empty;
			}
		}
	}
}
