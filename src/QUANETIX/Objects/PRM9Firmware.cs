/*
 * A firmware package: a zip holding the IO and the control image, each starting with the header
 * XbinInfo reads, whose AppId tells the unit. The package is read from a file or downloaded from the
 * update server, whose address is the appSettings value UpdateServer. It is InvalidData unless both
 * images are found with a valid header.
 */
namespace QUANETIX.Objects;

using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using PRM9_mobile.Objects;
using UtilsLib;

class PRM9Firmware
{
    /// <summary>
    /// Address of the update server, ending with '/'; download.php and notify.php lie under it.
    /// </summary>
    public static string UpdateServer = Config.Setting("UpdateServer", "https://update.vendor.example/s-prm9-io/");

    public bool InvalidData = true;
    public byte[] IoData = Array.Empty<byte>();
    public byte[] ControlData = Array.Empty<byte>();
    public XbinInfo IoInfo = new XbinInfo(Array.Empty<byte>());
    public XbinInfo ControlInfo = new XbinInfo(Array.Empty<byte>());
    public string FileName = "";

    /// <summary>
    /// Takes each zip entry whose header is valid and whose AppId is the IO or the control number;
    /// other entries are skipped. A read error leaves the package InvalidData.
    /// </summary>
    private PRM9Firmware(byte[] zip, string fileName)
    {
        FileName = fileName;
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                var data = new MemoryStream();
                using (var stream = entry.Open())
                {
                    stream.CopyTo(data);
                }
                var info = new XbinInfo(data.ToArray());
                if (info.InvalidData) continue;
                if (info.AppId == CmdInfo.IO_NUMBER)
                {
                    IoData = data.ToArray();
                    IoInfo = info;
                }
                else if (info.AppId == CmdInfo.CONTROL_NUMBER)
                {
                    ControlData = data.ToArray();
                    ControlInfo = info;
                }
            }
            InvalidData = IoInfo.InvalidData || ControlInfo.InvalidData;
        }
        catch (Exception)
        {
            InvalidData = true;
        }
    }

    /// <summary>
    /// Always returns a package; a missing or unreadable file gives InvalidData.
    /// </summary>
    public static async Task<PRM9Firmware?> FromFile(string zipPath)
    {
        byte[] zip;
        try
        {
            zip = await File.ReadAllBytesAsync(zipPath);
        }
        catch (Exception)
        {
            zip = Array.Empty<byte>();
        }
        return new PRM9Firmware(zip, Path.GetFileName(zipPath));
    }

    /// <summary>
    /// Asks the server for the package that fits the serial number and abilities. The request and
    /// its status or exception go to log. Null on a network error or a non-success status; the
    /// file name is the one the server gives, else "prm9.zip".
    /// </summary>
    public static async Task<PRM9Firmware?> FromUpdateServer(string serialNumber, string abilities, StringBuilder log)
    {
        try
        {
            string sn = WebUtility.UrlEncode(serialNumber);
            string ab = WebUtility.UrlEncode(abilities);
            string url = $"{UpdateServer}download.php?sn={sn}&abilities={ab}";

            using HttpClient client = new HttpClient();
            log.AppendLine("HTTP GET: " + url);
            var response = await client.GetAsync(url);
            log.AppendLine($"HTTP GET: {response.StatusCode}");
            if (!response.IsSuccessStatusCode) return null;

            byte[] zip = await response.Content.ReadAsByteArrayAsync();
            string fileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "prm9.zip";
            return new PRM9Firmware(zip, fileName);
        }
        catch (Exception ex)
        {
            log.AppendLine(ex.Message);
            return null;
        }
    }
}
