using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using norsaRen.Sip;
using Xunit;

namespace norsaRen.Tests
{
    /// <summary>
    /// The phone binds the first address of the host name (SoftPhone.LocalIp). Mono gives the
    /// address of a network interface there, not 127.0.0.1, so that the phone's tests run in a
    /// network namespace with loopback alone, where Mono gives 127.0.0.1.
    /// </summary>
    public sealed class PhoneFactAttribute : FactAttribute
    {
        public PhoneFactAttribute()
        {
            if (!IPAddress.IsLoopback(SoftPhone.Get.LocalIp()))
                Skip = "run on loopback alone, by SoftPhoneNetworkNamespaceTest";
        }
    }

    public class SoftPhoneNetworkNamespaceTest
    {
        [Fact]
        public void SoftPhoneTestsPassInANetworkNamespaceWithLoopbackAlone()
        {
            if (IPAddress.IsLoopback(SoftPhone.Get.LocalIp()))
                return;
            string command = "ip link set lo up && exec mono runner/xunit.console.exe norsaRen.Tests.dll -class " + typeof(SoftPhoneTests).FullName + " -noappdomain 2>&1";
            ProcessStartInfo start = new ProcessStartInfo("unshare", "-rn sh -c \"" + command + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = SoftPhoneTests.Folder
            };
            using (Process tests = Process.Start(start))
            {
                string output = tests.StandardOutput.ReadToEnd();
                tests.WaitForExit();
                Assert.True(tests.ExitCode == 0 && output.Contains("Failed: 0, Skipped: 0"), output);
            }
        }
    }

    /// <summary>
    /// The softphone against SIPp on this machine: SIPp plays the PBX (on port 5070) or the
    /// caller (5072); the phone's SIP domain setting points at it. The phone is one per process,
    /// so these run one after another, each ending with the phone unregistered.
    /// </summary>
    [Collection("SoftPhone")]
    public class SoftPhoneTests : IDisposable
    {
        private const string Domain = "127.0.0.1";
        private const string PbxPort = "5070";
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly Action<string> onIncomingCall;
        private readonly Action onCallOvered;
        private readonly Action onBeginedConversation;

        /// <summary>
        /// The test build's folder, also where a test host runs a shadow copy.
        /// </summary>
        internal static string Folder
        {
            get { return Path.GetDirectoryName(new Uri(typeof(SoftPhoneTests).Assembly.CodeBase).LocalPath); }
        }

        public SoftPhoneTests()
        {
            onIncomingCall = caller => events.Add("incoming " + caller);
            onCallOvered = () => events.Add("over");
            onBeginedConversation = () => events.Add("conversation");
            SoftPhone.Get.OnIncomingCall += onIncomingCall;
            SoftPhone.Get.OnCallOvered += onCallOvered;
            SoftPhone.Get.OnBeginedConversation += onBeginedConversation;
        }

        public void Dispose()
        {
            SoftPhone.Get.OnIncomingCall -= onIncomingCall;
            SoftPhone.Get.OnCallOvered -= onCallOvered;
            SoftPhone.Get.OnBeginedConversation -= onBeginedConversation;
            if (SoftPhone.Get.State != PhoneStatus.NotConnected)
                Disconnect();
        }

        [PhoneFact]
        public void RegistrationAnswersTheChallengeWithTheDigestAndReachesFree()
        {
            Register("secret", "none");
            WaitFor(() => SoftPhone.Get.State == PhoneStatus.Free);
            Disconnect();

            Register("secret", "auth");
            WaitFor(() => SoftPhone.Get.State == PhoneStatus.Free);
            Assert.Equal("Телефония готова", SoftPhone.Get.StatusLabel);

            // Init again without Disconnect: the earlier client is closed, so that after
            // Disconnect nothing holds port 5060.
            Register("secret");
            WaitFor(() => SoftPhone.Get.State == PhoneStatus.Free);
            Disconnect();
            Assert.False(IsBound(5060));
        }

        [PhoneFact]
        public void RegistrationWithAWrongPasswordStaysInAuthorization()
        {
            Register("wrong");

            Thread.Sleep(500);
            Assert.Equal(PhoneStatus.Authorization, SoftPhone.Get.State);
        }

        [PhoneFact]
        public void IncomingCallRingsIsAnsweredTalksAndIsHungUp()
        {
            Register("secret");
            using (Process caller = Sipp("incoming.xml", "-p 5072 -rtp_echo " + Domain + ":5060"))
            {
                string incoming = Next();
                Assert.Contains("\"name\":\"Bob\"", incoming);
                Assert.Contains("\"ext\":\"101\"", incoming);
                Assert.Equal(PhoneStatus.RingingIn, SoftPhone.Get.State);

                SoftPhone.Get.Answer();
                Assert.Equal("conversation", Next());
                Assert.Equal(PhoneStatus.ConversationIs, SoftPhone.Get.State);

                SoftPhone.Get.Bye();
                Assert.Equal("over", Next());
                Assert.Equal(PhoneStatus.Free, SoftPhone.Get.State);
                Exit(caller);
            }
        }

        [PhoneFact]
        public void DeclineCancelAndCallersByeEndTheCall()
        {
            Register("secret");
            using (Process caller = Sipp("decline.xml", "-p 5072 -rtp_echo " + Domain + ":5060"))
            {
                // The caller's BYE after the answer: 200.
                Assert.StartsWith("incoming", Next());
                SoftPhone.Get.Answer();
                Assert.Equal("conversation", Next());
                Assert.Equal("over", Next());
                Assert.Equal(PhoneStatus.Free, SoftPhone.Get.State);

                // Bye while ringing, after a call the caller ended: 486. The caller's address is
                // sips:, so it gives no ext.
                Assert.Contains("\"ext\":null", Next());
                SoftPhone.Get.Bye();
                Assert.Equal(PhoneStatus.Free, SoftPhone.Get.State);
                Assert.Equal("over", Next());

                // The caller's CANCEL: 200, then 487.
                Assert.StartsWith("incoming", Next());
                Assert.Equal("over", Next());
                WaitFor(() => SoftPhone.Get.State == PhoneStatus.Free);
                Exit(caller);
            }
        }

        [PhoneFact]
        public void OutgoingCallSendsTheOfferAndAcknowledgesTheAnswer()
        {
            // Before Init and registration the call is not placed, and Call says so.
            Assert.ThrowsAny<Exception>(() => SoftPhone.Get.Call("sip:200@" + Domain));
            Register("secret");
            using (Process callee = Sipp("outgoing.xml", "-p " + PbxPort))
            {
                Task call = Task.Run(() => SoftPhone.Get.Call("sip:200@" + Domain));
                Assert.True(call.Wait(20000));
                Exit(callee);
            }
            SoftPhone.Get.Bye();
            // OnCallOvered runs on the pool: Dispose must not take the handler away before.
            Assert.Equal("over", Next());
        }

        [PhoneFact]
        public void DisconnectUnregistersAndLeavesThePhoneNotConnected()
        {
            Register("secret");

            Disconnect();

            Assert.Equal(PhoneStatus.NotConnected, SoftPhone.Get.State);
        }

        [PhoneFact]
        public void DisconnectFreesThePortWhenUnregisteringFails()
        {
            // The first start: no SIP domain yet, so the first pulse binds 5060 and fails.
            SoftPhone.Get.Init("alice", "secret", "", PbxPort);
            WaitFor(() => IsBound(5060));

            SoftPhone.Get.Disconnect();

            Assert.False(IsBound(5060));
            Register("secret");
            WaitFor(() => SoftPhone.Get.State == PhoneStatus.Free);
        }

        /// <summary>
        /// Init with the account, as the main window starts the phone, against SIPp's registrar;
        /// qop is what its challenge offers.
        /// </summary>
        private static void Register(string password, string qop = "auth")
        {
            using (Process pbx = Sipp("register.xml", "-p " + PbxPort + " -key qop " + qop))
            {
                SoftPhone.Get.Init("alice", password, Domain, PbxPort);
                Exit(pbx);
            }
        }

        private static void Disconnect()
        {
            using (Process pbx = Sipp("unregister.xml", "-p " + PbxPort))
            {
                SoftPhone.Get.Disconnect();
                Exit(pbx);
            }
        }

        /// <summary>
        /// Whether a socket is bound on the port: a datagram to a free one gets the ICMP
        /// port-unreachable error, which a connected socket reports on receive.
        /// </summary>
        private static bool IsBound(int port)
        {
            using (UdpClient probe = new UdpClient(Domain, port))
            {
                probe.Client.ReceiveTimeout = 500;
                probe.Send(new byte[1], 1);
                try
                {
                    IPEndPoint from = null;
                    probe.Receive(ref from);
                    return true;
                }
                catch (SocketException e)
                {
                    return e.SocketErrorCode != SocketError.ConnectionRefused;
                }
            }
        }

        private string Next()
        {
            string next;
            Assert.True(events.TryTake(out next, 15000), "no event from the phone");
            return next;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.ElapsedMilliseconds < 15000, "timed out");
                Thread.Sleep(20);
            }
        }

        private static Process Sipp(string scenario, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("sipp",
                "-sf " + Path.Combine(Folder, "sipp", scenario) +
                " -i " + Domain + " -m 1 -nostdin -timeout 20 -timeout_error -trace_err " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetTempPath()
            };
            Process sipp = Process.Start(start);
            sipp.OutputDataReceived += (sender, e) => { };
            sipp.BeginOutputReadLine();
            Thread.Sleep(300);
            return sipp;
        }

        private static void Exit(Process sipp)
        {
            Assert.True(sipp.WaitForExit(25000), "SIPp did not end");
            Assert.Equal(0, sipp.ExitCode);
        }
    }
}
