namespace DalteDor
{
    /// <summary>
    /// Stand-in for the product's release key, compiled in its place by -p:StubReleaseKey=true:
    /// the public half of stubs/release-key.xml, with which the stand-in UpdateServer signs.
    /// </summary>
    internal static class ReleaseKey { public const string Xml = "<RSAKeyValue><Modulus>nZjtKKQLEu8WmVRAHgjt9PgwcagSE4NsCoxHWcBU+Ffqgf06Pgwc7tUDzSvsc4ITBxCS//Ervedb/O/ZJq6sSOndu/WQVu4BeKvDVKl8amhNbQ1FL4MDPcqZ/N9c1MGEtdXGFthKAjUp3jh7ehIo96Ug9Nt8Xbn352h0by+GRtgvTK2v2gvmhfmayXREn74FlfYfm8YZBQhZCZAeBPC/zR4wSjkJvnO0Gyr2Rfo9byPci5hUm/2VcYEWqc4x77v7bgf0z1vdVPB+I11beuWsf+FPmpUWZas2Nqf5JY+itjK+WjEY8FXdpAJbnM9SAFZiVWDa8f5l/WhHOPFD6hQF4KXcLyLd2VRLp6hfnEXoHZG9VYUrJBRiXfdtqSf8PqwT59/ZDr+9m+SAfwl5cMwAnpuYtpLZaVasIYVQhZOjaof2//APdqRJnw1/Z6PBFjrnng7Qs3PXVZCmXIyad7uj/8T29SPyS01YFINdCR4onM9EEgorVnDJ6fIcpnxv1ep7</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
}
