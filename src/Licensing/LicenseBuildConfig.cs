/*
 * Holds the licensing constants: the address an activation request is sent to and an RSA public
 * key in XML key-value form.
 */
namespace SheetMetalDxfExporter.Licensing
{
    internal static class LicenseBuildConfig
    {
        public const string ActivationEndpoint = "https://license-service.example/functions/v1/activate-license";
        /// <summary>
        /// Being const, these values are copied into each use at compile time, so changing one
        /// means rebuilding the code that reads it.
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>3RvWIUGukZcr0+cf+jxMIsn62bFip6cdGK6joerctULaEj4gOglQiEct+rYO0u7Cp30aycGFH/UdkmhBs00rXJ54CZlo8EzoLFHndmBEWA1Kkf8hyAcpi7gAS9rMp+Cq6tw5iMd9FFxXwEWcX+WOIauqPJJ2D3ZPyVAsNdkeJmfy/pnzrX3I05ZOpW8IA7VFXn6s/3bCkHhuzDoFhwMcbOQbEDHqaDDS+elwzpDiR9t/YwYq3FbCl2BoShhExHGuQSm8jVu3WYNYfRmyL4GRA2O8O2yD2DM7Iah0wyCN6sTtTDlZYKc7JTOnpJOqJaXZDj9qsEC8q2Fp0AG/zbhTnQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
