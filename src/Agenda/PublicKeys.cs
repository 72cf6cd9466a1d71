/*
 * Holds an RSA public key as a compile-time XML constant, in the RSAKeyValue layout that
 * RSA.FromXmlString reads.
 */
namespace Agenda;

internal static class PublicKeys
{
    /// <summary>
    /// Only the modulus and exponent are present, so this key can verify signatures or encrypt but
    /// cannot sign or decrypt.
    /// </summary>
    public const string PublicKeyXml =
        "<RSAKeyValue>" +
            "<Modulus>" +
                "xSBFdX7tnkpVFxFVIRdByNhFc7Cx+Xv54lTDWRNt5/fQv5KJVFhewxYg0uBnqZVRUcTTZIcydIiWkOHus32vuW0S" +
                "gX8lZgHTuxTdioVTa65j8MHI1PJiZkkEOl50Q91MkN83JB2FYax4lAe9oRPXz8x/1wNB+o7riL1LaRjM+FgIiODd" +
                "GB5OUv6dySKrc+KQ0a03V3PclgdZYBXsyC1ijyXoZ2/mIl3A9B3iLRGfCByQFmGuET5jd49bqHo/w8uCwL/Myt+E" +
                "UAfKPd6D6j+va9+O97lBPBkeTRD0tgrXUyFXdlA2BzYMw17HWNcf4AdqYGq9IsFwL2mqPGxtaPiF0Gvlj1ZZztDd" +
                "KJpTjOdC1D8XtbJmKD1gwH9twu4Zk1uJNf+1QcppqhXEJLYhLoS36ys97KBierYrajYUvJMBzJSxZyy4V/E8eAMv" +
                "dJcaif8sjQz1kOw1OfYci3glIxf5dQjsvdBYaovvp7tkm0xoLv35FMnMCXe5238BW12gUnTt" +
            "</Modulus>" +
            "<Exponent>" +
                "AQAB" +
            "</Exponent>" +
        "</RSAKeyValue>";
}
