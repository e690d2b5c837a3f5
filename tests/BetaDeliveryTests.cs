/*
 * Checks that BetaDelivery rejects envelopes that are missing, use HS256 or carry an RS256
 * signature from a foreign key, and that FetchBuild asks for sign-in without a token. Parallel
 * runs are off because tests in this assembly set CloudClient's static SessionToken and
 * BaseAddress.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrunLauncher.Tests {
    public class BetaDeliveryTests {
        /// <summary>
        /// Turns standard Base64 into the unpadded URL-safe form by dropping '=' and swapping '+'
        /// and '/' for '-' and '_'.
        /// </summary>
        static string Base64Url(byte[] data){return Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');}
        [Fact]
        public void EnvelopeWithoutRs256IsRefused(){
            Assert.Equal("Неверная подпись сборки Beta",Assert.Throws<Exception>(()=>BetaDelivery.VerifyEnvelope(null)).Message);
            var hs256=new Dictionary<string,object>{{"algorithm","HS256"},{"payload","e30"},{"signature","AA"}};
            Assert.Equal("Неверная подпись сборки Beta",Assert.Throws<Exception>(()=>BetaDelivery.VerifyEnvelope(hs256)).Message);
        }
        [Fact]
        public void EnvelopeSignedWithAnotherKeyIsRefused(){
            string payload=Base64Url(Encoding.UTF8.GetBytes("{\"product\":\"Drun DLC Beta\"}"));
            // A new 2048-bit key signs the payload text itself, so the signature is well formed
            // but cannot match the release key.
            byte[] signature;using(var rsa=new RSACryptoServiceProvider(2048))signature=rsa.SignData(Encoding.UTF8.GetBytes(payload),CryptoConfig.MapNameToOID("SHA256"));
            var envelope=new Dictionary<string,object>{{"algorithm","RS256"},{"payload",payload},{"signature",Base64Url(signature)}};
            Assert.Equal("Подпись Beta не прошла проверку",Assert.Throws<Exception>(()=>BetaDelivery.VerifyEnvelope(envelope)).Message);
        }
        [Fact]
        public void FetchBuildWithoutSessionAsksToSignIn(){
            CloudClient.SessionToken=null;
            Assert.Equal("Войдите в Drun Launcher",Assert.Throws<Exception>(()=>BetaDelivery.FetchBuild()).Message);
        }
    }
}
