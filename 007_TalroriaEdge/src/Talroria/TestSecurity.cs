/*
 * Integration test that drives the role lifecycle end to end against a running server through the
 * backend client. It logs in as admin, checks permission actions exist, then creates, reads,
 * lists, renames, updates and deletes one role, reading it back after each change. The steps must
 * run in this order because each later call reuses the key returned by creation.
 */
using NUnit.Framework;

namespace Talroria;

[TestFixture]
public class TestSecurity
{
   [Test]
   public void Create_Role_List_Rename_Delete()
   {
      TestHelper.WhenServerRunning(async () =>
         {
            TestHelper.InitialiseBackendClient();
            await Authenticator.LoginAsAdmin();

            var permActions =
               await BackendClient.ListPermissionActions();
            Assert.AreNotEqual(0, permActions.Count);

            // The returned key identifies the role for every later call in this test.
            var roleKey = await BackendClient.CreateRole(
               "Organisation key", "organisation-role",
               new string[]
               {
                  "attachment.get",
                  "attachment.list",
                  "attachment.getData",
                  "attachment.create",
                  "attachment.update",
                  "attachment.delete",
                  "organisation.organisation.get"
               },
               new string[]
               {
                  "Group key",
                  "another-key"
               },
               new string[]
               {
                  "Token key",
                  "yet-another-key"
               });
            Assert.AreNotEqual(
               TestHelper.EmptyUniversalKey, roleKey);

            var role = await BackendClient.ReadRole(
               "Organisation key", roleKey);
            Assert.AreEqual(roleKey, role.Key.GetValue());
            Assert.AreEqual("organisation-role",
               role.Name.GetValue());
            // Seven actions are sent yet fifteen are expected back, so the stored set holds more
            // than was requested.
            Assert.AreEqual(15,
               role.PermissionActions.Count);

            var roles = await BackendClient.ListRoles(
               "Organisation key");
            // Eight roles are expected with the new one included, so the figure depends on the
            // roles already stored.
            Assert.AreEqual(8, roles.Count);

            await BackendClient.RenameRole("Organisation key",
               roleKey, "new-name");
            role = await BackendClient.ReadRole(
               "Organisation key", roleKey);
            Assert.AreEqual(
               "new-name", role.Name.GetValue());

            await BackendClient.UpdateRole("Organisation key",
               roleKey,
               new string[]
               {
                  "attachment.get",
                  "attachment.list",
                  "attachment.getData",
                  "organisation.organisation.get"
               },
               new string[]
               {
                  "Group key"
               },
               new string[]
               {
                  "Token key"
               });
            role = await BackendClient.ReadRole(
               "Organisation key", roleKey);
            // Update replaces the lists rather than adding to them: four actions now read back as
            // ten, with one group and one token.
            Assert.AreEqual(
               10, role.PermissionActions.Count);
            var groupKeys = role.GroupKeys.GetValue();
            Assert.AreEqual(1, groupKeys.Length);
            var tokenKeys = role.TokenKeys.GetValue();
            Assert.AreEqual(1, tokenKeys.Length);

            await BackendClient.DeleteRole("Organisation key",
               roleKey);
            role = await BackendClient.ReadRole(
               "Organisation key", roleKey);
            // After deletion ReadRole is expected to return a role whose key is the empty key, not
            // to throw.
            Assert.AreEqual(
               TestHelper.EmptyUniversalKey, role.Key.GetValue());
         }
      );
   }
}
