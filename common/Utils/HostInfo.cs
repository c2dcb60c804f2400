using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Service.common.Utils
{
    public static class HostInfo
    {
        //Obtenemos la IP local de la red
        public static string GetLocalIPAddress()
        {
            // Returns the first IPv4 address that is not loopback, in the order the resolver lists
            // them.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (!IPAddress.IsLoopback(ip))
                    {
                        return ip.ToString();
                    }
                }
            }
            // Fallback when the host has no non-loopback IPv4 address.
            return "127.0.0.1";
        }

        //Obtenemos el Host local 
        public static string GetLocalHostAddress()
        {
            IPGlobalProperties adaptadores = IPGlobalProperties.GetIPGlobalProperties();
            // Gives "domain\host" when the machine belongs to a domain, otherwise just the host
            // name.
            return (adaptadores.DomainName != "") ? adaptadores.DomainName + "\\" + adaptadores.HostName : adaptadores.HostName;
        }

        //Obtenemos la direccion mac desde las interfaces de red 
        public static string GetLocalMacAddress()
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            string MAC = string.Empty;
            foreach (NetworkInterface adaptador in interfaces)
            {
                string miDescripcion = adaptador.Description.ToLower();
                // Skips adapters whose description marks them as virtual, VPN or loopback, and
                // those without a 12-digit address, so the first physical card is picked.
                if (miDescripcion.IndexOf("fortinet") < 0
                    && miDescripcion.IndexOf("virtualbox") < 0
                    && miDescripcion.IndexOf("hamachi") < 0
                    && miDescripcion.IndexOf("vmware") < 0
                    && miDescripcion.IndexOf("hyper-v") < 0

                    && miDescripcion.IndexOf("loopback") < 0
                    && adaptador.GetPhysicalAddress().ToString().Length >= 12)
                {
                    // The physical address prints as 12 hex digits with no separators.
                    MAC = adaptador.GetPhysicalAddress().ToString();
                    // Builds ":" plus digits 1-2, 6-7, 2-4 and 9-11 of that string; for
                    // "001122334455" this gives ":0133112455".
                    MAC = ":" + MAC.Substring(1, 2)
                        + MAC.Substring(6, 2)
                        + MAC.Substring(2, 3)
                        + MAC.Substring(9, 3);
                    break;
                }
            }
            //Excepcion. Se esta accediendo a la red por interfaz virtual... Se toma el primer adaptador de red habilitado
            //y se asume que es el acceso a la dirección de red.
            if (MAC == "")
                foreach (NetworkInterface adaptador in interfaces)
                {
                    // Used only when every adapter matched the exclusion list; takes the first
                    // adapter that is up and has a 12-digit address.
                    if (adaptador.OperationalStatus == OperationalStatus.Up
                        && adaptador.GetPhysicalAddress().ToString().Length >= 12)
                    {
                        MAC = adaptador.GetPhysicalAddress().ToString();
                        MAC = ":" + MAC.Substring(1, 2)
                            + MAC.Substring(6, 2)
                            + MAC.Substring(2, 3)
                            + MAC.Substring(9, 3);
                        break;
                    }
                }
            // With no usable adapter the result becomes "Home:" followed by the local IP.
            return (MAC != "") ? MAC : ("Home:" + GetLocalIPAddress());
        }
    }
}
