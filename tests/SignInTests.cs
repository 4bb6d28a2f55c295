using System;
using Xunit;

namespace My3SCD
{
    public class SignInTests
    {
        public SignInTests()
        {
            CloudStandIn.Start();
        }

        [Fact]
        public void Credentials_give_the_device_setup_from_the_cloud()
        {
            var device = new Setup().Credentials("alice@example.com", "alice-secret", "356938035643809");

            Assert.Equal("5f0c3a1e-7b2d-4c9e-8a61-2d4f9b7e1c30", device.Name);
            Assert.Equal("api/v1/program/5f0c3a1e-7b2d-4c9e-8a61-2d4f9b7e1c30/alice-dev1", device.HttpPath);
            Assert.Equal("web.example.com", device.HttpServer);
            Assert.Equal(443, device.HttpPort);
            Assert.Equal("mqtt.example.com", device.MqttServer);
            Assert.Equal(8883, device.MqttPort);
            Assert.Equal("m9Xp4t", device.Password);
            // The letter part of the code is compared without regard to case, while the digit part
            // must match: 43808 is refused.
            Assert.True(device.Verify("43809-k7q2m"));
            Assert.True(device.Verify("43809-K7Q2M"));
            Assert.False(device.Verify("43808-K7Q2M"));
        }

        [Fact]
        public void Wrong_account_device_or_code_end_in_an_error()
        {
            var setup = new Setup();
            // Assert.Throws needs exactly Exception, not a subclass, and the message is the
            // cloud's errors text.
            Assert.Equal("Invalid username or password",
                Assert.Throws<Exception>(() => setup.Credentials("alice@example.com", "wrong", "356938035643809")).Message);
            // This IMEI exists, but not for alice's account, and the message names it.
            Assert.Contains("490154203237518",
                Assert.Throws<Exception>(() => setup.Credentials("alice@example.com", "alice-secret", "490154203237518")).Message);
            // The digits and the IMEI match here, so the code is refused only because of its
            // letter part.
            Assert.Equal("Invalid activation code!",
                Assert.Throws<Exception>(() => new MkCard("unused").credentials("alice@example.com", "alice-secret", "356938035643809", "43809-Z4H8R")).Message);
        }
    }
}
