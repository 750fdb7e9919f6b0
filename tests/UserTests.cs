/*
 * Checks the native user-lookup calls against a shared node fixture: the own id, id lists, user
 * info by id and by alias, alias lists, and the failure on an unknown alias. List results are
 * NUL-separated strings ending in an extra NUL, read through NodeFixture.ReadText.
 */
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class UserTests
	{
		private readonly NodeFixture node;

		public UserTests(NodeFixture node)
		{
			this.node = node;
		}

		[Fact]
		public void OwnIdAndIdList()
		{
			// The own id comes back as ASCII bytes that include its terminating NUL.
			Assert.Equal(Encoding.ASCII.GetBytes(NodeFixture.OwnId + "\0"), NativeApi.GetOwnId(node.Context));
			Assert.Equal(NodeFixture.OwnId + "\0" + NodeFixture.OtherId + "\0\0",
				NodeFixture.ReadText(NativeApi.GetUserIdList(node.Context)));
		}

		[Fact]
		public void InfoByIdAndByAliasAndTheirLists()
		{
			var byId = NativeApi.GetUserInfo(node.Context, NodeFixture.OtherId);
			Assert.Equal(new[] { NodeFixture.OtherId, "Petrov Petr", "petrov" },
				new[] { byId.UserId, byId.UserName, byId.UserAlias });
			var byAlias = NativeApi.GetUserInfoByAlias(node.Context, "ivanov");
			Assert.Equal(new[] { NodeFixture.OwnId, "Ivanov Ivan", "ivanov" },
				new[] { byAlias.UserId, byAlias.UserName, byAlias.UserAlias });

			// "office" is an alias of both users, so looking it up lists both ids.
			Assert.Equal("petrov\0office\0\0", NodeFixture.ReadText(NativeApi.GetUserAliasListById(node.Context, NodeFixture.OtherId)));
			Assert.Equal(NodeFixture.OwnId + "\0" + NodeFixture.OtherId + "\0\0",
				NodeFixture.ReadText(NativeApi.GetUserIdListByAlias(node.Context, "office")));
		}

		[Fact]
		public void UnknownAliasFails()
		{
			var error = Assert.Throws<ExceptionWithCode>(() => NativeApi.GetUserInfoByAlias(node.Context, "nobody"));
			// The expected prefix names GetUserID, not the method called, and only the start of
			// the message is checked.
			Assert.StartsWith("[NativeApi.GetUserID] unknown user or alias", error.Message);
		}
	}
}
