/*
 * Checks that LoginViewModel.LoginCheck refuses both when prk.dat beside the test binaries is
 * absent and when it holds a fixed address string, with Dispose removing the file after each test.
 */
using CaptureMe.ViewModel;
using System;
using System.IO;
using Xunit;

namespace CaptureMe.Tests
{
    public class LoginViewModelTests : IDisposable
    {
        private readonly string _loginFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prk.dat");

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so this works after either test.
            File.Delete(_loginFilePath);
        }

        [Fact]
        public void LoginCheckRefusesWithoutLoginFile()
        {
            File.Delete(_loginFilePath);

            Assert.False(new LoginViewModel(() => { }).LoginCheck());
        }

        [Fact]
        public void LoginCheckRefusesAnotherMachinesAddress()
        {
            File.WriteAllText(_loginFilePath, "00:00:5E:00:53:01");

            Assert.False(new LoginViewModel(() => { }).LoginCheck());
        }
    }
}
