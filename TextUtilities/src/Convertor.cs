/*
 * Turns a document into plain text. The file overload asks TextFilter to convert it and returns an
 * empty string if that fails. The stream overload, holding a lock on the Convertor type, copies
 * the stream into a temporary file whose extension comes from the MIME type. It converts that file
 * through the file overload and then deletes it.
 */
using System;
using System.IO;

namespace TextUtilities
{
	/// <summary>
	/// Summary description for Convertor.
	/// </summary>
	public class Convertor
	{
		public static string ConvertToTXT(string fileName)
		{
			System.Text.StringBuilder sb;

			try
			{
				sb = TextFilter.Convert(fileName);
			}
			catch (TextFilter.TextFilterException)
			{
				// A filter failure gives an empty string, the same value the stream overload
				// returns for an unknown MIME type.
				return String.Empty;
			}
			return sb.ToString();
		}

		//Works with a hardcoded path for temporary files
		public static string ConvertToTXT(Stream stream, string mimeType)
		{
			//Very important to make this function thread-safe, methods below are not thread-safe
			lock (typeof(Convertor))
			{
				stream.Seek(0, System.IO.SeekOrigin.Begin);
				BinaryReader reader = new BinaryReader(stream);
				// Reads the whole stream from position zero. Convert.ToInt32 throws
				// OverflowException for streams longer than int.MaxValue bytes.
				byte[] bytes = reader.ReadBytes(Convert.ToInt32(stream.Length));

				string fileExtention = Utils.General.MIME2Extension(mimeType);

				if (fileExtention.Length == 0)
					return string.Empty;

				string tempPath = System.IO.Path.GetTempPath() + "Viper" + System.IO.Path.DirectorySeparatorChar + DateTime.Now.ToString("dd-MM-yyyy") + System.IO.Path.DirectorySeparatorChar;
				if (!(System.IO.Directory.Exists(tempPath))) System.IO.Directory.CreateDirectory(tempPath);

				// Every retry reuses this name, and after ten IOExceptions the method throws.
				string fileName = tempPath + Guid.NewGuid().ToString("N") + "." + fileExtention;
				int i=0;
				do
				{
					//Create file
					FileStream f = null;
					try
					{
						f = new FileStream(fileName, FileMode.Create);
						BinaryWriter w = new BinaryWriter(f);
						w.Write(bytes);
						f.Close();
						w.Close();
						break;
					}
					catch (IOException ie)
					{
						if (f != null) f.Close();
						Tracing.Broker.Write(Tracing.Broker.ErrorFromException("Error creating temporary file in Convertor", ie, Tracing.Severity.Error));
						i++;
					}
				} while (i<10);
				if (i>=10) throw new Exception("Failed to create temporary file in Convertor");
				try
				{
					return ConvertToTXT(fileName);
				}
				finally
				{
					// The temporary file is deleted whether the conversion returns or throws.
					File.Delete(fileName);
				}
			}
		}
	}
}
