/*
 * Tests that ProfileStore lists every profile folder holding a profile file, refuses to delete the
 * profile in use while deleting another, and that LicenseManager's data folder follows the profile
 * in use. The profile in use is static state shared by all tests, so each test saves it first and
 * sets it back in its finally block. The folders the first test creates are removed there too.
 */
using App.Resources;
using Resources2;

namespace Agenda.Tests;

public class ProfileTests
{
    [Fact]
    public void ProfilesAreListedAndOnlyTheInactiveOneCanBeDeleted()
    {
        // Random ids keep these folders apart from real profiles and from earlier runs; before
        // holds the profile in use for the finally block.
        string active = "prova-" + Guid.NewGuid().ToString("N"), other = "prova-" + Guid.NewGuid().ToString("N"), before = ProfileStore.Attivo;
        try
        {
            foreach (var (id, name) in new[] { (active, "Mario Rossi"), (other, "Anna Bianchi") })
            {
                Directory.CreateDirectory(ProfileStore.GetUserFolder(id));
                // Each folder gets a profile file with a name and a tax code, which ReadProfiles
                // turns into a Subscription.
                File.WriteAllText(Path.Combine(ProfileStore.GetUserFolder(id), Texts.Gq()), "{\"Nome\":\"" + name + "\",\"CodiceFiscale\":\"RSSMRA85T10A562S\"}");
            }
            ProfileStore.WithTemporaryProfile(active);

            var profiles = ProfileStore.ReadProfiles();
            // Record equality: id, name, code and the Texts.gD() field must all match.
            Assert.Contains(new Subscription(active, "Mario Rossi", "RSSMRA85T10A562S", Texts.gD()), profiles);
            Assert.Contains(profiles, p => p.Id == other && p.Nome == "Anna Bianchi");

            ProfileStore.DeleteProfile(other);
            Assert.Throws<InvalidOperationException>(() => ProfileStore.DeleteProfile(active));
            // Filtering to the two test ids ignores any other profiles in the base folder.
            Assert.Equal(new[] { active }, ProfileStore.ReadProfiles().Select(p => p.Id).Where(id => id == active || id == other));
        }
        finally
        {
            ProfileStore.WithTemporaryProfile(before);
            // A folder is deleted only if it still exists, because other has already been deleted
            // when the test passes.
            foreach (var id in new[] { active, other })
                if (Directory.Exists(ProfileStore.GetUserFolder(id))) Directory.Delete(ProfileStore.GetUserFolder(id), true);
        }
    }

    [Fact]
    public void DataFolderFollowsTheProfileInUse()
    {
        string before = ProfileStore.Attivo;
        try
        {
            ProfileStore.WithTemporaryProfile("studio");
            Assert.Equal(ProfileStore.GetUserFolder("studio"), LicenseManager.CartellaDati);
            // An empty profile name sends the data folder back to the base folder itself.
            ProfileStore.WithTemporaryProfile("");
            Assert.Equal(ProfileStore.CartellaBase, LicenseManager.CartellaDati);
        }
        finally { ProfileStore.WithTemporaryProfile(before); }
    }
}
