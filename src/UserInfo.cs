namespace Lantevan.VipNetSdk
{
	/// <summary>
	/// Идентификатор, имя и псевдоним M:User.
	/// </summary>
	public class UserInfo
	{
		public UserInfo(string userId, string userName, string userAlias)
		{
			UserId = userId;
			UserName = userName;
			UserAlias = userAlias;
		}

		public string UserId { get; }

		public string UserName { get; }

		public string UserAlias { get; }
	}
}
