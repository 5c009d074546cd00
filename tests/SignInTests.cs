/*
 * Drives the sign-in window against the stub server: a good sign-in and sign-out, refusals whose
 * server text reaches the message label, a second sign-in at the server that sends the window
 * back, and the news headlines.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using RenneBex;
using Xunit;
using static DataFeedClient.Tests.Client;

namespace DataFeedClient.Tests
{
    [Collection("client")]
    public class SignInTests
    {
        readonly StubServer server;

        public SignInTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SignInOpensTheDataWindowAndLogoutReturns()
        {
            useDataFolder();
            var login = signIn("lan@example.com");
            DataFeedForm window = dataWindow();
            Assert.True(window.Visible);
            Assert.False(login.Visible);
            // The shown name comes from the server's reply, not from the e-mail.
            Assert.Equal("lan", find<Label>(window, "nameTB").Text);
            Assert.Equal("lan@example.com", Registry.GetValue(@"HKEY_CURRENT_USER\Mubju5ICkX", "vF7OUPBndl", ""));

            find<Button>(window, "logoutBt").PerformClick();
            // Logout goes through backToParentForm, which disposes the window, shows the sign-in
            // window and clears the checksum.
            Assert.True(window.IsDisposed);
            Assert.True(login.Visible);
            Assert.Equal("", window.checksum);
        }

        [Fact]
        public void AnEmptyPasswordIsRefusedWithTheServersReason()
        {
            int windows = Application.OpenForms.OfType<DataFeedForm>().Count();
            // The stub refuses the empty password with an error reply, so its body becomes the
            // message and no data window opens.
            var login = signIn("minh@example.com", "");
            Assert.True(login.Visible);
            Assert.Equal("Email và mật khẩu không được để trống", find<Label>(login, "messageLB").Text);
            Assert.Equal(windows, Application.OpenForms.OfType<DataFeedForm>().Count());
        }

        [Fact]
        public void AnEndpointListThatKeepsFailingEndsTheSignInWithTheServersReply()
        {
            int windows = Application.OpenForms.OfType<DataFeedForm>().Count();
            // An endpoint address that only answers not found makes the data window's constructor
            // fail during the click; LoginForm shows that WebException's reply.
            System.Environment.SetEnvironmentVariable("ENDPOINTS_URL", server.url + "/missing");
            try
            {
                var login = signIn("khoa@example.com");
                Assert.True(login.Visible);
                Assert.Equal("not found", find<Label>(login, "messageLB").Text);
                Assert.Equal(windows, Application.OpenForms.OfType<DataFeedForm>().Count());
            }
            finally
            {
                // Restored so later tests in the shared collection reach the stub again.
                System.Environment.SetEnvironmentVariable("ENDPOINTS_URL", server.url + "/cache/endpoints.php");
            }
        }

        [Fact]
        public void ASignInElsewhereSendsTheWindowBackToSignIn()
        {
            useDataFolder();
            var login = signIn("hoa@example.com");
            DataFeedForm window = dataWindow();
            // Signs in at the stub with the same e-mail from outside the program.
            server.get("/login?email=hoa@example.com&password=other");
            // waitFor keeps pumping so the check thread's Invoke of backToParentForm can run.
            waitFor(() => login.Visible);
            Assert.True(window.IsDisposed);
            Assert.Equal("Tài khoản bạn đã được đăng nhập từ máy khác", find<Label>(login, "messageLB").Text);
        }

        [Fact]
        public void TheNewsLabelsShowTheServersHeadlines()
        {
            useDataFolder();
            signIn("tuan@example.com");
            DataFeedForm window = dataWindow();
            // The labels named 0 to 4 hold the headlines; this waits until the last one is filled.
            waitFor(() => find<Label>(window, "4").Text != "");
            // A long headline is shortened to end in three dots, while a short one appears whole;
            // both follow the same prefix.
            Assert.Equal(">   VN-Index tăng điểm phiên cuối tuần nhờ nhóm ngân hàng v...", find<Label>(window, "0").Text);
            Assert.Equal(">   Vinamilk chốt quyền trả cổ tức bằng tiền", find<Label>(window, "4").Text);
            find<Button>(window, "logoutBt").PerformClick();
        }
    }
}
