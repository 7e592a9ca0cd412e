// Stand-in for the vendor's licence server, which stands on the vendor's site and answers on none of these
// machines. It accepts no key: every key is refused, so a licence can't be registered and the trial goes on.
namespace JetFiler
{
	public static class LicenseServer
	{
		/// <summary>
		/// ライセンスキーを認証する。このスタンドインは常に拒否する
		/// </summary>
		public static bool Verify(string licenseKey)
		{
			return false;
		}
	}
}
