using System.Configuration;

namespace MilestoneToZabbix.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = new Settings();

        [ApplicationScopedSetting, DefaultSettingValue("http://localhost/")]
        public string MilestoneServer => (string)this["MilestoneServer"];

        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string ZabbixServer => (string)this["ZabbixServer"];

        [ApplicationScopedSetting, DefaultSettingValue("10051")]
        public int ZabbixPort => (int)this["ZabbixPort"];

        [ApplicationScopedSetting, DefaultSettingValue("Milestone")]
        public string ZabbixHost => (string)this["ZabbixHost"];

        [ApplicationScopedSetting, DefaultSettingValue("60")]
        public int UpdateInterval => (int)this["UpdateInterval"];
    }
}
