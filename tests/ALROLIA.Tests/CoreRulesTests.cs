/*
 * Gives one xUnit fact per Core class, checking the rules that class must keep by calling its
 * public members and asserting what comes back. Persisted state is part of what is checked: the
 * rate limiter's count must survive a new instance, and the device key must exist as a file under
 * Harness.AppData. The rate-limit facts delete ratelimit.json in finally, so each run starts with
 * no failures recorded. Two facts depend on the clock: one sleeps past the bitrate controller's
 * tick, and one bounds how long a lockout has left.
 */
using System.Drawing.Imaging;
using ALROLIA.Core;
using Xunit;

namespace ALROLIA.Tests;

/// <summary>The Core rules that the session jobs rest on.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// The rate limiter's state file; deleting it is what clears lockouts between tests.
    /// </summary>
    private static readonly string RateLimitFile = Path.Combine(Harness.AppData, "ratelimit.json");

    [Fact]
    public void RateLimiter_FifthFailureLocksThatSourceAcrossRestarts_AndSuccessClearsIt()
    {
        try
        {
            var limiter = new RateLimiter();
            // Failures one to four leave the source open and count down: after failure i, 5 − i
            // attempts remain, so 4, 3, 2 and then 1.
            for (int i = 1; i <= 4; i++)
            {
                limiter.RegisterFailure("dev-a");
                Assert.False(limiter.IsLocked("dev-a", out _));
                Assert.Equal(5 - i, limiter.RemainingAttempts("dev-a"));
            }
            limiter.RegisterFailure("dev-a");
            Assert.True(limiter.IsLocked("dev-a", out var wait));
            // The lockout should last thirty minutes; the lower bound of 29 allows for time passed
            // since the fifth failure.
            Assert.InRange(wait.TotalMinutes, 29, 30);
            // One source's lock leaves another source with no failures open.
            Assert.False(limiter.IsLocked("dev-b", out _));

            // The count is on disk, so a restarted host still refuses.
            var restarted = new RateLimiter();
            Assert.True(restarted.IsLocked("dev-a", out _));
            // A success wipes the source's record entirely, giving back all five attempts, not
            // just lifting the lock.
            restarted.RegisterSuccess("dev-a");
            Assert.False(restarted.IsLocked("dev-a", out _));
            Assert.Equal(5, restarted.RemainingAttempts("dev-a"));
        }
        finally { File.Delete(RateLimitFile); }
    }

    [Fact]
    public void RateLimiter_TwelveFailuresFromAnySourcesLockEveryone()
    {
        try
        {
            var limiter = new RateLimiter();
            // Eleven sources fail once each, none near its own limit of five, yet the shared count
            // leaves a new source 12 − 11 = 1 attempt.
            for (int i = 0; i < 11; i++) limiter.RegisterFailure("spread-" + i);
            Assert.False(limiter.IsLocked("fresh", out _));
            Assert.Equal(1, limiter.RemainingAttempts("fresh"));
            limiter.RegisterFailure("spread-11");
            Assert.True(limiter.IsLocked("fresh", out _));
            // Once the shared limit is reached, a null source is refused too.
            Assert.True(limiter.IsLocked(null, out _));
        }
        finally { File.Delete(RateLimitFile); }
    }

    [Fact]
    public void PasswordHelper_HashVerifiesOnlyTheSamePassword_AndStrengthRulesRefuseWeakOnes()
    {
        string hash = PasswordHelper.HashPassword("Tr1cky!Horse");
        // The hash carries its algorithm and Argon2 settings in a fixed prefix. Renaming the
        // algorithm in a stored hash must make verification fail, so the prefix is read and not
        // skipped.
        Assert.StartsWith("argon2id$v=1$m=65536,t=3,p=4$", hash);
        Assert.True(PasswordHelper.VerifyPassword("Tr1cky!Horse", hash));
        Assert.False(PasswordHelper.VerifyPassword("tr1cky!Horse", hash));
        Assert.False(PasswordHelper.VerifyPassword("Tr1cky!Horse", hash.Replace("argon2id", "bcrypt")));
        // Hashing the same password twice must give different strings, so each hash holds fresh
        // randomness.
        Assert.NotEqual(hash, PasswordHelper.HashPassword("Tr1cky!Horse"));
        // HashPassword enforces a minimum length itself, throwing instead of returning a hash.
        Assert.Throws<ArgumentException>(() => PasswordHelper.HashPassword("short"));

        // ValidatePasswordStrength returns a message naming a failed rule, or null when all rules
        // pass. Each case here breaks a different rule: length, variety of character kinds, and a
        // known weak pattern.
        Assert.Contains("at least 8", PasswordHelper.ValidatePasswordStrength("Ab1!"));
        Assert.Contains("at least 3 of", PasswordHelper.ValidatePasswordStrength("alllowercase1"));
        Assert.Contains("weak pattern", PasswordHelper.ValidatePasswordStrength("MyPassword1"));
        Assert.Null(PasswordHelper.ValidatePasswordStrength("Tr1cky!Horse"));
    }

    [Fact]
    public void SessionPassword_MatchesLooselyTyped_AndRegenerateRetiresTheOldOne()
    {
        string old = SessionPassword.Current;
        // Six characters drawn from capital letters and digits, leaving out I, L, O, 0 and 1.
        Assert.Matches("^[A-HJKMNP-Z2-9]{6}$", old);
        // Verify must trim surrounding whitespace and ignore case.
        Assert.True(SessionPassword.Verify("  " + old.ToLowerInvariant() + " "));
        string next;
        // Loops in case regeneration draws the same password, which would make the checks below
        // meaningless.
        do { next = SessionPassword.Regenerate(); } while (next == old);
        Assert.False(SessionPassword.Verify(old));
        Assert.True(SessionPassword.Verify(next));
    }

    [Fact]
    public void CryptoHelper_RoundTrips_AndTamperingOrAWrongKeyGivesNull()
    {
        // A fixed 32-byte key keeps the fact repeatable.
        byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        byte[] plain = System.Text.Encoding.UTF8.GetBytes("remote desktop");
        byte[] sealedBytes = CryptoHelper.Encrypt(plain, key);
        // Sealing adds 28 bytes, so "remote desktop" (14 bytes) seals to 42.
        Assert.Equal(plain.Length + 28, sealedBytes.Length);
        Assert.Equal(plain, CryptoHelper.Decrypt(sealedBytes, key));

        var tampered = (byte[])sealedBytes.Clone();
        // Flipping one bit in the last byte must make Decrypt return null, not throw.
        tampered[tampered.Length - 1] ^= 1;
        Assert.Null(CryptoHelper.Decrypt(tampered, key));
        var otherKey = (byte[])key.Clone();
        otherKey[0] ^= 1;
        Assert.Null(CryptoHelper.Decrypt(sealedBytes, otherKey));
        // 27 bytes is one short of the fixed overhead, so input too short to hold it must also
        // give null.
        Assert.Null(CryptoHelper.Decrypt(sealedBytes.Take(27).ToArray(), key));
        // A 32-byte key works and a 16-byte one is refused outright.
        Assert.Throws<ArgumentException>(() => CryptoHelper.Encrypt(plain, new byte[16]));
    }

    [Fact]
    public void KeyExchange_BothSidesDeriveTheSameKey_AndAnOutsiderAnother()
    {
        using var viewer = new KeyExchange();
        using var host = new KeyExchange();
        using var outsider = new KeyExchange();
        // Each side combines its own private key with the other side's public bytes, and both must
        // reach the same 32 bytes.
        byte[] key = viewer.DeriveSharedKey(host.PublicKeyBytes);
        Assert.Equal(32, key.Length);
        Assert.Equal(key, host.DeriveSharedKey(viewer.PublicKeyBytes));
        Assert.NotEqual(key, outsider.DeriveSharedKey(host.PublicKeyBytes));
        // Malformed public bytes must throw; any exception type passes.
        Assert.ThrowsAny<Exception>(() => host.DeriveSharedKey(new byte[65]));
    }

    [Fact]
    public void DeviceIdentity_ProofsVerifyOnlyForTheSignedBytes_AndIdsFollowTheKey()
    {
        byte[] challenge = DeviceIdentity.NewChallenge();
        byte[] proof = DeviceIdentity.Sign(challenge);
        Assert.True(DeviceIdentity.Verify(DeviceIdentity.PublicKeyBase64, challenge, proof));
        // A proof is bound to its challenge: the same signature fails against a fresh challenge.
        Assert.False(DeviceIdentity.Verify(DeviceIdentity.PublicKeyBase64, DeviceIdentity.NewChallenge(), proof));

        using var other = ECDsa.Create();
        string otherKey = Convert.ToBase64String(other.ExportSubjectPublicKeyInfo());
        // A different key fails to verify the proof, and text that is not Base64 gives false
        // rather than an exception.
        Assert.False(DeviceIdentity.Verify(otherKey, challenge, proof));
        Assert.False(DeviceIdentity.Verify("not base64!", challenge, proof));

        // The device id follows from the public key alone: 16 uppercase hex characters, recomputed
        // exactly from PublicKeyBase64.
        Assert.Equal(DeviceIdentity.DeviceId, DeviceIdentity.IdFromPublicKey(DeviceIdentity.PublicKeyBase64));
        Assert.Matches("^[0-9A-F]{16}$", DeviceIdentity.DeviceId);
        Assert.NotEqual(DeviceIdentity.DeviceId, DeviceIdentity.IdFromPublicKey(otherKey));
        // The numeric id is nine digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{8}$", DeviceIdentity.NumericId);
        // Key text that cannot be parsed gives a null id rather than an exception.
        Assert.Null(DeviceIdentity.IdFromPublicKey("%%%"));
        // The key is kept (DPAPI-protected) for the next start.
        Assert.True(File.Exists(Path.Combine(Harness.AppData, "device.key")));
    }

    [Fact]
    public void TrustedDevices_ReAddReplacesTheKey_AndRemoveForgets()
    {
        // Adding the same id twice keeps one entry and takes the newer key.
        TrustedDevices.Add("T1", "Laptop", "key-1");
        TrustedDevices.Add("T1", "Laptop", "key-2");
        Assert.Single(TrustedDevices.LoadAll(), d => d.DeviceId == "T1");
        Assert.Equal("key-2", TrustedDevices.GetPublicKey("T1"));
        // Ids are compared case-sensitively, so "t1" does not match "T1".
        Assert.False(TrustedDevices.IsTrusted("t1"));
        TrustedDevices.Remove("T1");
        Assert.False(TrustedDevices.IsTrusted("T1"));
        Assert.Null(TrustedDevices.GetPublicKey("T1"));
    }

    [Fact]
    public void SessionHistory_KeepsNewestFirst_AndClearEmptiesIt()
    {
        SessionHistory.Clear();
        SessionHistory.Add(new SessionRecord { PartnerId = "111111111", Role = "Viewer" });
        SessionHistory.Add(new SessionRecord { PartnerId = "222222222", Role = "Host" });
        // LoadAll lists the most recent Add first.
        Assert.Equal(new[] { "222222222", "111111111" }, SessionHistory.LoadAll().Select(r => r.PartnerId));
        SessionHistory.Clear();
        Assert.Empty(SessionHistory.LoadAll());
    }

    [Fact]
    public void AdaptiveBitrate_StepsDownUnderLoad_AtMostOncePerTick()
    {
        var abr = new AdaptiveBitrateController();
        var stats = new FrameStats();
        // Round trips of 100 and 500 ms average to 300 ms, which the controller must treat as load
        // heavy enough to step down.
        stats.RecordRtt(100);
        stats.RecordRtt(500);
        Assert.Equal(300, stats.AverageRttMs);
        // The first tick is 1.5 s after the controller starts.
        Assert.False(abr.Adjust(stats));
        Thread.Sleep(1600);
        Assert.True(abr.Adjust(stats));
        // From the starting values, one step gives quality 60 at 14 fps. An immediate second
        // Adjust returns false, because the next tick has not yet come.
        Assert.Equal((60, 14), (abr.CurrentQuality, abr.CurrentFps));
        Assert.False(abr.Adjust(stats));

        // Dropped frames alone count as overload, and the second bad tick in a row cuts harder.
        var lossy = new FrameStats();
        for (int i = 0; i < 6; i++) lossy.RecordDropped();
        Assert.Equal(6, lossy.RecentFramesDropped);
        Thread.Sleep(1600);
        Assert.True(abr.Adjust(lossy));
        // The second bad tick in a row lowers quality from 60 to 50 and fps from 14 to 11.
        Assert.Equal((50, 11), (abr.CurrentQuality, abr.CurrentFps));
    }

    [Fact]
    public void JpegCodec_DecodesWhatItEncodes_AndRefusesNoise()
    {
        // The factory must give JPEG on both ends, even when the decoder is asked for H264 at
        // 64×32.
        using var encoder = VideoEncoderFactory.CreateEncoder();
        using var decoder = VideoEncoderFactory.CreateDecoder("H264", 64, 32);
        Assert.Equal("JPEG", encoder.CodecName);
        Assert.Equal("JPEG", decoder.CodecName);
        using var frame = new Bitmap(64, 32);
        using (var g = Graphics.FromImage(frame)) g.Clear(Color.Red);
        using var back = decoder.DecodeFrame(encoder.EncodeFrame(frame));
        Assert.Equal(new Size(64, 32), back.Size);
        // JPEG is lossy, so red is checked as R above 200 rather than exactly 255.
        Assert.True(back.GetPixel(10, 10).R > 200);
        Assert.Null(decoder.DecodeFrame(new byte[] { 1, 2, 3 }));
    }
}
