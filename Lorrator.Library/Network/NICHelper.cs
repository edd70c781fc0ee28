/*
 * Records the machine's IPv4 network interfaces once, in the static constructor, and provides
 * subnet arithmetic. For each non-loopback interface that supports IPv4, the first IPv4 unicast
 * address is kept together with its mask, subnet and broadcast addresses and a WiFi flag.
 * IsAddressOnSubNet then finds which recorded interface shares a subnet with a given address. The
 * list is a snapshot, so adapter changes after start-up are not seen.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Lorrator.Library.Network
{
    public class NICHelper
    {

        public static List<IPv4NIC> IPv4List { get; private set; }

        static NICHelper()
        {
            IPv4List = GetIPv4NICs();
        }

        private static List<IPv4NIC> GetIPv4NICs()
        {
            List<IPv4NIC> ipv4List = new List<IPv4NIC>();
            // Any failure returns whatever was collected before it, possibly an empty list.
            try
            {
                NetworkInterface[] NICList = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface NIC in NICList)
                {
                    if (NIC.Supports(NetworkInterfaceComponent.IPv4) && NIC.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPInterfaceProperties props = NIC.GetIPProperties();
                        foreach (UnicastIPAddressInformation address in props.UnicastAddresses)
                        {
                            if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                IPv4NIC ethernet = new IPv4NIC()
                                {
                                    Name = NIC.Name,
                                    Address = address.Address,
                                    BroadcastAddress = BroadCastAddress(address.Address, address.IPv4Mask),
                                    SubnetMask = address.IPv4Mask,
                                    SubnetAddress = SubnetAddress(address.Address, address.IPv4Mask),
                                    WIFI = NIC.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                                };

                                ipv4List.Add(ethernet);
                                // Keeps one entry per interface, so further IPv4 addresses on the
                                // same adapter are not listed.
                                break;
                            }
                        }
                    }
                }

            }
            catch
            {
            }

            return ipv4List;
        }

        public static IPAddress BroadCastAddress(IPAddress host, IPAddress mask)
        {
            byte[] broadcast = new byte[4];
            byte[] hostBytes = host.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            for (int i = 0; i < 4; i++)
            {
                broadcast[i] = (byte)(hostBytes[i] | (byte)~maskBytes[i]);
            }
            return new IPAddress(broadcast);
        }

        public static IPAddress SubnetAddress(IPAddress host, IPAddress mask)
        {
            byte[] subnet = new byte[4];
            byte[] hostBytes = host.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            for (int i = 0; i < 4; i++)
            {
                subnet[i] = (byte)(hostBytes[i] & maskBytes[i]);
            }
            return new IPAddress(subnet);
        }

        public static IPv4NIC IsAddressOnSubNet(List<IPv4NIC> nicList, IPAddress address)
        {
            IPv4NIC ipv4NIC = null;

            if (nicList != null)
            {
                byte[] addressBytes = address.GetAddressBytes();

                foreach (IPv4NIC nic in nicList)
                {
                    byte[] subnetBytes = nic.SubnetAddress.GetAddressBytes();
                    byte[] maskBytes = nic.SubnetMask.GetAddressBytes();

                    bool match = true;
                    for (int i = 0; match && i < 4; i++)
                    {
                        // SubnetAddress is already masked, so masking it again leaves it
                        // unchanged.
                        if ((subnetBytes[i] & maskBytes[i]) != (addressBytes[i] & maskBytes[i]))
                        {
                            match = false;
                        }
                    }

                    if (match)
                    {
                        ipv4NIC = nic;
                        break;
                    }
                }
            }

            return ipv4NIC;
        }
    }
}
