/*
 * Holds an RSA public key in the XML RSAKeyValue form, which carries only a modulus and an
 * exponent and no private parameters.
 */
namespace DalteDor
{
    /// <summary>
    /// The value is a compile-time constant string, so it is embedded in the assembly and any code
    /// reading it gets the same value at every call.
    /// </summary>
    internal static class ReleaseKey { public const string Xml = "<RSAKeyValue><Modulus>rdWvK+IvRb0q9yKJPJZTeKur0h3Bal+f3aRvvKWocBN58LnhA2Ouwp0MUVZORil1tL6Vd0+Jqfc899J1QwY2ABd/gLwfheF1x/UREmzGfw9F9hsXhVmprW3nA2G6kzMYo8IMQfX7EJd63sicr2kp9Qp5j1pXR/AjEU1xaGDwM05SZMylsyndxw75NKsa3WSvkg+mfIruPQPFKmwM2973ijB+lSEXDHuxg+9eCzQFVuKhv+gjlhKJnO8JwOEY9k8xPDVoI6QgbPefrIIfoKDjImin1zUEsRj1Cvo1q48Gj++kbz5GKc0PMEbkN0V3LsPPrSV0PI47E7npar2MdQBKZMXyvBcvsMSqpjs3L7JEEBC/Wa8vYqECUwEpYDHDlL0zuthAN//DnJe80HHUTAF1bq7NmGV+Y55FmD32eZhJf1RZhXFaq/iMf2tOw50X1Ykp+dfEbhW8cL7o3OzJdwkvPcpHFPAxvsRGhzcW83f3VRPQAddhS7qa55JNpV+M6bGR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
}
