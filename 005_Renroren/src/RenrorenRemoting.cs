/*
	Marshall Remoting Routines
*/

using System;

namespace Renroren
{
	/// <summary>
	/// Remote callers hold a proxy, so every call runs here in the host process, on the handlers
	/// the host sets below.
	/// </summary>
	public class RenrorenRemoting : MarshalByRefObject, RenrorenRemotingInterface
	{
		public delegate string GetCopierInfoStringDelegate(uint copier_number);
		public delegate string ResetCopierDelegate(uint copier_number);
		public delegate string GetCopiersDelegate();

		/// <summary>
		/// When a handler is unset or throws, the matching method returns an empty string, so
		/// callers cannot tell a failure from an empty answer.
		/// </summary>
		public GetCopierInfoStringDelegate OnGetCopierInfoString;
		public ResetCopierDelegate         OnResetCopier;
		public GetCopiersDelegate          OnGetCopiers;

		public RenrorenRemoting()
		{
			Console.WriteLine("Remote object activated");
		}

		public override object InitializeLifetimeService()
		{
			// Initial Lease Time = infinite ie. as long as program exe running...
			return null;
		}

		public string GetInfo(uint copier_number)
		{
			try
			{
				if (OnGetCopierInfoString != null)
				{
					return OnGetCopierInfoString(copier_number);
				}
			}
			catch
			{
			}

			return "";
		}

		public string ResetCopier(uint copier_number)
		{
			try
			{
				if (OnResetCopier != null)
				{
					return OnResetCopier(copier_number);
				}
			}
			catch
			{
			}

			return "";
		}

		public string CopierNoInfo()
		{
			try
			{
				if (OnGetCopiers != null)
				{
					return OnGetCopiers();
				}
			}
			catch
			{
			}

			return "";
		}

		static public System.Collections.Generic.Dictionary<string, string> ExtractKeyVals(string keyvalstring)
		{
			System.Collections.Generic.Dictionary<string, string> _Response = new System.Collections.Generic.Dictionary<string, string>();

			// A null argument throws here, before the try block starts.
			keyvalstring = keyvalstring.Trim();

			if (keyvalstring.Length == 0 || keyvalstring[0] != '{')
			{
				// none
				return _Response;
			}

			if (keyvalstring[keyvalstring.Length - 1] != '}')
			{
				return _Response;
			}

			keyvalstring = keyvalstring.Substring(1, keyvalstring.Length - 2).Trim();

			// Any parse error ends the loop and returns the pairs read so far; a repeated key, for
			// example, makes Add throw.
			try
			{
				while (keyvalstring.Length > 0)
				{
					string _Tag;
					string _Val;

					if (keyvalstring[0] == '"')
					{
						keyvalstring = keyvalstring.Substring(1);
						_Tag = keyvalstring.Split('"')[0];

						// remove *part* of tag from string
						keyvalstring = keyvalstring.Substring(_Tag.Length + 1);
					}
					else
					{
						_Tag = keyvalstring.Split(new char[] { ':', '=' })[0];

						// remove *part* of tag from string
						keyvalstring = keyvalstring.Substring(_Tag.Length);
					}

					keyvalstring = keyvalstring.TrimStart();

					// strip out ':' or '='
					if (keyvalstring.Length > 0)
					{
						keyvalstring = keyvalstring.Substring(1).TrimStart();
					}

					// Get Value - if in quotes, leave intact (ie. only remove quotes).
					// if not, only acquire to next 'closing' character (ie. , or ;), and remove trailing part from input string
					if (keyvalstring[0] == '"')
					{
						keyvalstring = keyvalstring.Substring(1);
						_Val = keyvalstring.Split('"')[0];

						// remove *part* of value from string
						keyvalstring = keyvalstring.Substring(_Val.Length + 1);
					}
					else
					{
						// An unquoted value stops at ',' or ';', so "{a=1;b=\"x,y\"}" gives a=1
						// and b=x,y.
						_Val = keyvalstring.Split(new char[] { ',', ';' })[0];

						// remove *part* of value from string
						keyvalstring = keyvalstring.Substring(_Val.Length);
					}

					keyvalstring = keyvalstring.TrimStart();

					// strip out ',' or ';' (or any other non-space)
					if (keyvalstring.Length > 0)
					{
						keyvalstring = keyvalstring.Substring(1).TrimStart();
					}

					_Response.Add(_Tag, _Val);
				}
			}
			catch
			{
			}

			return _Response;
		}
	}
}
