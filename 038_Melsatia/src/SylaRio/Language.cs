namespace SylaRio
{
	/// <summary>
	/// A language the update server offers (GETSUPPORTEDLANGUAGES): its culture code, name and
	/// the address of its language pack.
	/// </summary>
	public class Language
	{
		public string id;
		public string name;
		public string url;
	}
}
