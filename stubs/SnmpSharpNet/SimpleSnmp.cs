// Replacement for SnmpSharpNet.SimpleSnmp (the SnmpSharpNet package is not served here).
// A small SNMP v1/v2c client: BER-encodes Get, GetNext and GetBulk requests, sends them over UDP
// and decodes the Response into dotted OID -> value text. SNMPv3 is not supported.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SnmpSharpNet;

public class SimpleSnmp
{
    private const byte GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2, GetBulkRequest = 0xA5;
    private static readonly string[] ErrorNames =
    {
        "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
        "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue",
        "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError", "notWritable",
        "inconsistentName"
    };

    private readonly string _host;
    private readonly int _port;
    private readonly string _community;
    private readonly int _timeoutMs;
    private readonly int _retries;

    public SimpleSnmp(string host, int port, string community, int timeoutMs = 2000, int retries = 1)
    {
        _host = host;
        _port = port;
        _community = community;
        _timeoutMs = timeoutMs;
        _retries = retries;
    }

    public Dictionary<string, string> Get(SnmpVersion version, IEnumerable<string> oids) =>
        Request(version, GetRequest, oids, 0, 0);

    public Dictionary<string, string> GetNext(SnmpVersion version, IEnumerable<string> oids) =>
        Request(version, GetNextRequest, oids, 0, 0);

    /// <summary>GetBulk exists from SNMP v2c on, so it is always sent as v2c.</summary>
    public Dictionary<string, string> GetBulk(IEnumerable<string> oids, int nonRepeaters, int maxRepetitions) =>
        Request(SnmpVersion.Ver2, GetBulkRequest, oids, nonRepeaters, maxRepetitions);

    private Dictionary<string, string> Request(SnmpVersion version, byte pduType, IEnumerable<string> oids, int a, int b)
    {
        if (version == SnmpVersion.Ver3) throw new SnmpException("SNMP version 3 is not supported");
        var list = oids?.ToList() ?? throw new ArgumentNullException(nameof(oids));
        var requestId = Random.Shared.Next(1, int.MaxValue);
        var varBinds = new List<byte[]>();
        foreach (var oid in list) varBinds.Add(Tlv(0x30, Tlv(0x06, EncodeOid(oid)), new byte[] { 0x05, 0x00 }));
        var pdu = Tlv(pduType, Tlv(0x02, EncodeInt(requestId)), Tlv(0x02, EncodeInt(a)), Tlv(0x02, EncodeInt(b)),
            Tlv(0x30, varBinds.ToArray()));
        var message = Tlv(0x30, Tlv(0x02, EncodeInt((int)version)), Tlv(0x04, Encoding.UTF8.GetBytes(_community ?? "")), pdu);
        return Decode(Exchange(message, requestId));
    }

    private byte[] Exchange(byte[] message, int requestId)
    {
        IPAddress address;
        try
        {
            address = IPAddress.TryParse(_host, out var ip) ? ip
                : Dns.GetHostAddresses(_host).OrderBy(x => x.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
        }
        catch (Exception e)
        {
            throw new SnmpException($"cannot resolve SNMP host '{_host}'", e);
        }
        using var udp = new UdpClient(address.AddressFamily);
        udp.Client.ReceiveTimeout = _timeoutMs;
        var target = new IPEndPoint(address, _port);
        for (var attempt = 0; attempt <= _retries; attempt++)
        {
            udp.Send(message, message.Length, target);
            var deadline = DateTime.UtcNow.AddMilliseconds(_timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                byte[] data;
                try
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    data = udp.Receive(ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    break;
                }
                catch (SocketException e)
                {
                    throw new SnmpException($"SNMP request to {_host}:{_port} failed: {e.Message}", e);
                }
                // Datagrams answering another request are dropped.
                if (TryRequestId(data) == requestId) return data;
            }
        }
        throw new SnmpException($"SNMP request to {_host}:{_port} timed out");
    }

    private static int? TryRequestId(byte[] data)
    {
        try
        {
            var r = new BerReader(data);
            var msg = new BerReader(r.Read(0x30));
            msg.Read(0x02);
            msg.Read(0x04);
            var pdu = new BerReader(msg.Read(Response));
            return (int)DecodeInt(pdu.Read(0x02));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Dictionary<string, string> Decode(byte[] data)
    {
        var result = new Dictionary<string, string>();
        try
        {
            var msg = new BerReader(new BerReader(data).Read(0x30));
            msg.Read(0x02);
            msg.Read(0x04);
            var pdu = new BerReader(msg.Read(Response));
            pdu.Read(0x02);
            var status = (int)DecodeInt(pdu.Read(0x02));
            var index = (int)DecodeInt(pdu.Read(0x02));
            if (status != 0)
            {
                var name = status < ErrorNames.Length ? ErrorNames[status] : "error";
                throw new SnmpException($"SNMP agent returned {name} ({status}) at index {index}");
            }
            var list = new BerReader(pdu.Read(0x30));
            while (!list.End)
            {
                var vb = new BerReader(list.Read(0x30));
                var oid = DecodeOid(vb.Read(0x06));
                var (tag, value) = vb.ReadAny();
                // noSuchObject, noSuchInstance and endOfMibView carry no value: the OID is left out.
                if (tag is 0x80 or 0x81 or 0x82) continue;
                result[oid] = ValueText(tag, value);
            }
        }
        catch (SnmpException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new SnmpException("malformed SNMP response", e);
        }
        return result;
    }

    private static string ValueText(byte tag, byte[] v) => tag switch
    {
        0x02 => DecodeInt(v).ToString(),
        0x04 => OctetText(v),
        0x05 => "",
        0x06 => DecodeOid(v),
        0x40 => string.Join(".", v),
        0x41 or 0x42 or 0x43 or 0x46 or 0x47 => new BigInteger(v, isUnsigned: true, isBigEndian: true).ToString(),
        _ => Hex(v)
    };

    /// <summary>Printable strings as text (trailing NULs dropped), other octets as hex pairs.</summary>
    private static string OctetText(byte[] v)
    {
        var len = v.Length;
        while (len > 0 && v[len - 1] == 0) len--;
        try
        {
            var s = new UTF8Encoding(false, true).GetString(v, 0, len);
            if (s.All(c => !char.IsControl(c) || c is '\r' or '\n' or '\t')) return s;
        }
        catch (DecoderFallbackException)
        {
        }
        return Hex(v);
    }

    private static string Hex(byte[] v) => string.Join(" ", v.Select(x => x.ToString("X2")));

    private static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(x => x).ToArray();
        var head = new List<byte> { tag };
        if (body.Length < 0x80) head.Add((byte)body.Length);
        else
        {
            var len = new List<byte>();
            for (var n = body.Length; n > 0; n >>= 8) len.Insert(0, (byte)n);
            head.Add((byte)(0x80 | len.Count));
            head.AddRange(len);
        }
        return head.Concat(body).ToArray();
    }

    private static byte[] EncodeInt(long value)
    {
        var bytes = new BigInteger(value).ToByteArray(isUnsigned: false, isBigEndian: true);
        return bytes.Length == 0 ? new byte[] { 0 } : bytes;
    }

    private static long DecodeInt(byte[] v) => (long)new BigInteger(v, isUnsigned: false, isBigEndian: true);

    private static byte[] EncodeOid(string oid)
    {
        uint[] arcs;
        try
        {
            arcs = oid.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
        }
        catch (Exception e)
        {
            throw new SnmpException($"invalid OID '{oid}'", e);
        }
        if (arcs.Length < 2) throw new SnmpException($"invalid OID '{oid}'");
        var result = new List<byte>();
        foreach (var arc in new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2)))
        {
            var chunk = new List<byte> { (byte)(arc & 0x7F) };
            for (var n = arc >> 7; n > 0; n >>= 7) chunk.Insert(0, (byte)(0x80 | (n & 0x7F)));
            result.AddRange(chunk);
        }
        return result.ToArray();
    }

    private static string DecodeOid(byte[] v)
    {
        var arcs = new List<ulong>();
        ulong n = 0;
        foreach (var b in v)
        {
            n = (n << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (arcs.Count == 0)
            {
                var first = Math.Min(n / 40, 2);
                arcs.Add(first);
                arcs.Add(n - first * 40);
            }
            else arcs.Add(n);
            n = 0;
        }
        return string.Join(".", arcs);
    }

    private sealed class BerReader
    {
        private readonly byte[] _data;
        private int _pos;

        public BerReader(byte[] data) => _data = data;

        public bool End => _pos >= _data.Length;

        public byte[] Read(byte tag)
        {
            var (t, v) = ReadAny();
            if (t != tag) throw new FormatException($"expected tag 0x{tag:X2}, got 0x{t:X2}");
            return v;
        }

        public (byte, byte[]) ReadAny()
        {
            var tag = _data[_pos++];
            int len = _data[_pos++];
            if (len >= 0x80)
            {
                var count = len & 0x7F;
                if (count is 0 or > 4) throw new FormatException("unsupported BER length");
                len = 0;
                for (var i = 0; i < count; i++) len = (len << 8) | _data[_pos++];
            }
            if (len < 0 || _pos + len > _data.Length) throw new FormatException("truncated BER value");
            var value = _data.AsSpan(_pos, len).ToArray();
            _pos += len;
            return (tag, value);
        }
    }
}
