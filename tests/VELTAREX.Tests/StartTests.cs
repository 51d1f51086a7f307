/*
 * Starts the phone against a WebApi with no data and checks that it opens on the login form, where
 * tapping Activer with an empty login shows 102.
 */
using Xunit;

namespace VELTAREX.Tests
{
    public class StartTests
    {
        [Fact]
        public void PhoneBootsOnTheLoginPageBoundToItsViewModel()
        {
            using (var api = new WebApi("{}"))
            using (var phone = new Phone(api))
            {
                var screen = phone.WaitFor("== LoginView ==", "[Login]", "[Clé d'activation]", "Activer");
                // An empty login is refused by LoginViewModel's LoginCommand.
                phone.Tap("Activer");
                phone.WaitFor("102");
            }
        }
    }
}
