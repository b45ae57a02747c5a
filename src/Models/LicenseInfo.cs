/*
 * Keeps this installation's subscription state in a JSON file under the user's roaming application
 * data and exposes it through one shared instance. Instance loads the file on first access and
 * fills in a missing device id or label, then writes the file back. ApplyQuota stores a server
 * snapshot with a sync stamp, and Clear wipes the subscription fields; both save at once. The
 * derived properties and StatusLine only read the stored fields, and Load and Save swallow every
 * exception.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace WindowCapture.Models
{
    /// <summary>
    /// Only the DataMember properties go into the JSON, and DataContractJsonSerializer does not run
    /// the constructor, so a member missing from the file comes back null rather than empty.
    /// </summary>
    [DataContract]
    public class LicenseInfo
    {
        private static readonly string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "license.json");

        /// <summary>
        /// With a limit of 200, StatusLine starts showing the counter once 150 are used.
        /// </summary>
        private const double ShowCounterAbove = 0.75;

        /// <summary>
        /// Filled lazily by Instance and never reset; calling Load directly returns a separate
        /// copy.
        /// </summary>
        private static LicenseInfo instance;

        [DataMember] public string Key            { get; set; }
        [DataMember] public string DeviceId       { get; set; }
        [DataMember] public string DeviceLabel    { get; set; }
        [DataMember] public string Plan           { get; set; }
        [DataMember] public string PlanTitle      { get; set; }
        [DataMember] public int    QuotaUsed      { get; set; }
        /// <summary>
        /// Zero or less means no known limit, which QuotaLeft and StatusLine treat as unlimited.
        /// </summary>
        [DataMember] public int    QuotaLimit     { get; set; }
        [DataMember] public string QuotaResetsOn  { get; set; }
        [DataMember] public string ValidUntil     { get; set; }
        /// <summary>
        /// Round-trip "o" text written by ApplyQuota; empty means never synced.
        /// </summary>
        [DataMember] public string LastSyncUtc    { get; set; }

        /// <summary>
        /// Empty strings keep a fresh object's checks uniform, but deserialized objects skip this
        /// constructor.
        /// </summary>
        public LicenseInfo()
        {
            Key            = "";
            DeviceId       = "";
            DeviceLabel    = "";
            Plan           = "";
            PlanTitle      = "";
            QuotaUsed      = 0;
            QuotaLimit     = 0;
            QuotaResetsOn  = "";
            ValidUntil     = "";
            LastSyncUtc    = "";
        }

        /// <summary>Синглтон — файл читается один раз за сессию.</summary>
        public static LicenseInfo Instance
        {
            get
            {
                if (instance == null) instance = Load();
                // Runs on every access, so device fields left null by an older file are filled and
                // saved the first time they are seen.
                if (string.IsNullOrEmpty(instance.DeviceId) || string.IsNullOrEmpty(instance.DeviceLabel))
                {
                    if (string.IsNullOrEmpty(instance.DeviceId)) instance.DeviceId = BuildDeviceId();
                    if (string.IsNullOrEmpty(instance.DeviceLabel)) instance.DeviceLabel = DefaultDeviceLabel();
                    instance.Save();
                }
                return instance;
            }
        }

        public bool HasKey
        {
            get { return !string.IsNullOrEmpty(Key); }
        }

        public bool WasSynced
        {
            get { return !string.IsNullOrEmpty(LastSyncUtc); }
        }

        public DateTime? LastSync
        {
            get
            {
                if (!WasSynced) return null;
                DateTime syncUtc;
                // RoundtripKind keeps the UTC kind from the stamp instead of converting it to
                // local time; an unparsable stamp yields null even though WasSynced is true.
                if (DateTime.TryParse(LastSyncUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out syncUtc))
                    return syncUtc;
                return null;
            }
        }

        public int QuotaLeft
        {
            get
            {
                // -1 means unlimited; callers must tell it apart from 0, which means exhausted.
                if (QuotaLimit <= 0) return -1;
                int left = QuotaLimit - QuotaUsed;
                // Clamped at zero: 105 used of 100 gives 0, not -5.
                return left > 0 ? left : 0;
            }
        }

        /// <summary>
        /// Короткая подпись для трея. null не бывает — всегда строка, пусть и пессимистичная.
        /// Счётчик вслух только если сам напомнил: близко к потолку или потолок уже взят.
        /// </summary>
        public string StatusLine()
        {
            if (!HasKey) return "Подписка не подключена";
            if (!WasSynced) return "Подписка не проверена";

            string head = string.IsNullOrEmpty(PlanTitle) ? "Подписка" : PlanTitle;

            if (QuotaLimit <= 0) return head;
            // Checked before the threshold so an exhausted quota is always shown.
            if (QuotaUsed >= QuotaLimit) return head + " · лимит исчерпан";
            // The comparison is done in double: with limit 200, used 149 shows only the head,
            // while used 150 adds the count of 50 left.
            if (QuotaUsed < QuotaLimit * ShowCounterAbove) return head;
            return head + " · осталось " + QuotaLeft + " рис.";
        }

        /// <summary>Ответ сервера после синка: что было кэшем, теперь снимок + штамп.</summary>
        public void ApplyQuota(int used, int limit, string resets, string plan, string planTitle, string validUntil)
        {
            // Counts are always overwritten, while a null string leaves the stored value, so the
            // server may omit those fields.
            QuotaUsed = used;
            QuotaLimit = limit;
            if (resets != null) QuotaResetsOn = resets;
            if (plan != null) Plan = plan;
            if (planTitle != null) PlanTitle = planTitle;
            if (validUntil != null) ValidUntil = validUntil;

            // Stamped after the fields are applied, in the format LastSync parses back.
            LastSyncUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Save();
        }

        /// <summary>Отключение: ключ, данные подписки и штамп синхронизации сбрасываются.</summary>
        public void Clear()
        {
            // DeviceId and DeviceLabel are left as they are, so the device identity survives a
            // disconnect.
            Key            = "";
            Plan           = "";
            PlanTitle      = "";
            QuotaUsed      = 0;
            QuotaLimit     = 0;
            QuotaResetsOn  = "";
            ValidUntil     = "";
            LastSyncUtc    = "";
            Save();
        }

        public static LicenseInfo Load()
        {
            try
            {
                if (File.Exists(DataPath))
                {
                    string json = File.ReadAllText(DataPath, Encoding.UTF8);
                    var ser = new DataContractJsonSerializer(typeof(LicenseInfo));
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        // Any read or parse error lands in the catch below, so a corrupt file also
                        // falls back to a fresh object.
                        var loaded = ser.ReadObject(ms) as LicenseInfo;
                        if (loaded != null) return loaded;
                    }
                }
            }
            catch (Exception) { }
            // The fresh object has an empty DeviceId, which Instance then generates.
            return new LicenseInfo();
        }

        public void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(DataPath);
                // Creates the folder on the first save.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var ser = new DataContractJsonSerializer(typeof(LicenseInfo));
                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, this);
                    // The whole file is rewritten each time; on failure the in-memory values stay
                    // but are not saved.
                    File.WriteAllText(DataPath, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }

        private static string DefaultDeviceLabel()
        {
            try
            {
                string machine = Environment.MachineName;
                return string.IsNullOrEmpty(machine) ? "Этот компьютер" : machine;
            }
            catch
            {
                return "Этот компьютер";
            }
        }

        /// <summary>Идентификатор устройства: SHA-256 от MachineGuid (или системного диска)
        /// и имени пользователя, первые 16 байт в hex.</summary>
        private static string BuildDeviceId()
        {
            // Tried in order: the registry MachineGuid, then the system drive's name and total
            // size, then the machine name.
            string raw = null;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("MachineGuid");
                        if (value != null) raw = value.ToString();
                    }
                }
            }
            catch { }

            if (string.IsNullOrEmpty(raw))
            {
                try
                {
                    string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                    var drive = new DriveInfo(systemRoot);
                    raw = drive.Name + "|" + drive.TotalSize;
                }
                catch
                {
                    raw = Environment.MachineName;
                }
            }

            // The user name makes two accounts on one machine get different ids.
            raw = raw + "|" + Environment.UserName + "|WindowCapture";

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(32);
                // Keeps 16 of the 32 hash bytes, two lowercase hex digits each, giving a
                // 32-character id.
                for (int i = 0; i < 16; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
