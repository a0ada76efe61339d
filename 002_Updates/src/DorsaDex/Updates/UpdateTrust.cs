/*
 * Holds the constants used to trust launcher updates: where the update manifest is fetched from,
 * which key identifier is expected, and the RSA public key.
 */
namespace DorsaDex.Updates {
 internal static class UpdateTrust {
  internal const string ManifestUrl="https://patch.launcher.example/launcher/update.json";
  internal const string KeyId="dorsadex-production-20261019-01";
  internal const bool ReviewOnlyKey=false;
  /// <summary>
  /// RSA public key in the .NET RSAKeyValue XML form; only the modulus and exponent are present, so
  /// it can check signatures but cannot create them.
  /// </summary>
  internal const string PublicKeyXml = @"<RSAKeyValue><Modulus>xgz80TWyK6Bycsoxei0D4icpD8rFdrM3leykHqw0Y4fYnsIGAYwkgw3fZ31/1FXf9cVZ1cW5MWTWGY9hOtQpYkYSCaiZgowurBZEzkFxVRfK9E1gX4dzC2+AzETlx6tUfKK+bW+jQlhGD9liHATFvfU7LlXb7zsR0T1bVO9T0S5UDu82v2NVKkjo+u93Ehz5TsfjLYv6JNZQK1O7oreIiCmcjrIqT9Cfm+C9/EvqB5RYbXJhhFQtREGIO2eYkjM5wwTV6ZKnC/EShlHMY2CCypafj2OI1I9GkuHJOaP4l5GzB4Z7n9U9L0nqqgRVaNZbWycZwnrRIaHpgglRVzFBWzlMK6p60m5GruX2eFyr4CEkVyAoJeSlDy/VvzzTMcjbroubKUNtrGoUIVLR2ApnwVP3BWMKzxa4DaOKdBEIIjevDUR7IzjGxcXiRwg/xatwWtbo3dts7n4eir9G0GTBZ5aww7DLCsRqp0JCg0J7ouUHWXYm0qOkEWIiRMNMJ9zr</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  internal const string TestCertificateSha256="";
 }
}
