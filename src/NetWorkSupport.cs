/*
 * Decides whether to connect to a server by IPv4 or IPv6 from a "host&&family" string.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net.Sockets;
public class NetWorkSupport
{
    [DllImport("__Internal")]
    private static extern string getIPv6(string mHost, string mPort);

    /// <summary>
    /// Always answers with the host followed by "&amp;&amp;ipv4".
    /// </summary>
    public static string GetIPv6(string mHost, string mPort)
    {
        return mHost + "&&ipv4";
    }

    /// <summary>
    /// 判断服务器地址类型，得到可用的地址与地址族。
    /// </summary>
    /// <param name="serverIp">服务器地址</param>
    /// <param name="serverPorts">eg: 11100</param>
    /// <param name="newServerIp">可用的服务器地址</param>
    /// <param name="mIPType">地址族</param>
    public static void getIPType(string serverIp, string serverPorts, out string newServerIp, out AddressFamily mIPType)
    {
        mIPType = AddressFamily.InterNetwork;
        newServerIp = serverIp;
        try
        {
            string newIp = GetIPv6(serverIp, serverPorts);

            if (!string.IsNullOrEmpty(newIp))
            {
                // Splitting "host&&ipv4" gives the host and "ipv4", which keeps the IPv4 defaults
                // set above; only a second part of exactly "ipv6" swaps in the first part and
                // IPv6. Since & has no regex meaning, the pattern splits on the literal "&&".
                string[] strTemp = Regex.Split(newIp, "&&");
                if (strTemp != null && strTemp.Length >= 2)
                {
                    if (strTemp[1] == "ipv6")
                    {
                        newServerIp = strTemp[0];
                        mIPType = AddressFamily.InterNetworkV6;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogError(ex.Message);
        }
    }
}
