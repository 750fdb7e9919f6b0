/*
 * Holds a user's id, name and alias as GetUserInfo returns them; all three are set once in the
 * constructor and only read afterwards.
 */
namespace Lantevan.VipNetSdk
{
	/// <summary>
	/// Идентификатор, имя и псевдоним M:User.
	/// </summary>
	public class UserInfo
	{
		private readonly string userId;

		private readonly string userName;

		private readonly string userAlias;

		public UserInfo(string userId, string userName, string userAlias)
		{
			this.userId = userId;
			this.userName = userName;
			this.userAlias = userAlias;
		}

		public string UserId
		{
			get { return userId; }
		}

		public string UserName
		{
			get { return userName; }
		}

		public string UserAlias
		{
			get { return userAlias; }
		}
	}
}
