/*
 * Data shapes for graph records and for history queries: graph rows and uploads, variables,
 * building and system trees, real-time combinations, raw history values and export rows. Several
 * pairs hold the same data in two forms: a flat raw-data row with one line per device or floor,
 * and a nested class with child lists. sub_system_tag changes type across the graph classes, as an
 * int in GraphList, a string in GraphInsInfo and a list of ints in GraphInfo, so values must be
 * converted when moved between them.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;

namespace FrontendWebApi.Models
{
    public class GraphList
    {
        public int id { get; set; }
        public string code { get; set; }
        public string main_system_tag { get; set; }
        public int sub_system_tag { get; set; }
        public int layer_id { get; set; }
        public string name { get; set; }
        public string oriOrgName { get; set; }
        public string oriSavName { get; set; }
        public string donOrgName { get; set; }
        public string donSavName { get; set; }
        /// <summary>
        /// Both sizes are nullable, so a missing size stays null rather than 0.
        /// </summary>
        public long? oriSize { get; set; }
        public long? donSize { get; set; }
    }
    /// <summary>
    /// Carries two uploaded files, oriFile and donFile, next to the name and size fields with the
    /// same prefixes. It also has a priority that GraphList lacks.
    /// </summary>
    public class GraphInsInfo
    {
        public int id { get; set; }
        public string code { get; set; }
        public int layer_id { get; set; }
        public string main_system_tag { get; set; }
        public string sub_system_tag { get; set; }
        public string name { get; set; }
        public string oriOrgName { get; set; }
        public string oriSavName { get; set; }
        public string donOrgName { get; set; }
        public string donSavName { get; set; }
        public int priority { get; set; }
        public IFormFile oriFile { get; set; }
        public IFormFile donFile { get; set; }
        public long? oriSize { get; set; }
        public long? donSize { get; set; }
    }

    public class GraphInfo: Actor
    {
        public int id { get; set; }
        public string code { get; set; }
        public string main_system_tag { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null unless a caller assigns null.
        /// </summary>
        public List<int> sub_system_tag { get; set; } = new List<int>();
        public string keyWord { get; set; }
        /// <summary>
        /// Nullable, so this filter can be left unset instead of defaulting to 0.
        /// </summary>
        public int? layer_id { get; set; }
    }

    public class GraphVar
    {
        public int id { get; set; }
        public string system_key { get; set; }
        public string system_type { get; set; }
        public int system_parent_id { get; set; }
    }

    /// <summary>
    /// One flat row that joins main system, sub system, device and device item. It repeats the
    /// colors, texts, point names, point values and flashing values for the normal, close and error
    /// states on every row.
    /// </summary>
    public class HistoryDBMainSub
    {
        public string main_system_tag { get; set; }
        public string main_name { get; set; }
        public string sub_system_tag { get; set; }
        public string sub_name { get; set; }
        public string device_number { get; set; }
        public string device_full_name { get; set; }
        public string device_serial_tag { get; set; }
        public string device_normal_color { get; set; }
        public string device_close_color { get; set; }
        public string device_error_color { get; set; }
        public string device_normal_point_name { get; set; }
        public string device_close_point_name { get; set; }
        public string device_error_point_name { get; set; }
        public string device_normal_text { get; set; }
        public string device_close_text { get; set; }
        public string device_error_text { get; set; }
        public string device_normal_point_value { get; set; }
        public string device_close_point_value { get; set; }
        public string device_error_point_value { get; set; }
        public string device_item_name { get; set; }
        public string device_item_points { get; set; }
        public string device_item_unit { get; set; }
        /// <summary>
        /// These flags are bytes here, while DeviceItemViewModel holds the same kinds of flags as
        /// short values.
        /// </summary>
        public byte device_item_is_show { get; set; }
        public byte device_item_is_show_riserDiagram { get; set; }
        public byte device_item_is_controll { get; set; }
        public byte device_item_is_bool { get; set; }
        public byte device_item_is_link { get; set; }
        public string device_normal_flashing { get; set; }
        public string device_close_flashing { get; set; }
        public string device_error_flashing { get; set; }
        /// <summary>
        /// Named AuthCode here but auth_code in History_Sub_system.
        /// </summary>
        public string AuthCode { get; set; }
    }

    public class HistoryFind
    {
        public string building_tag { get; set; }
        public string device_number { get; set; }
    }

    /// <summary>
    /// A flat building-floor pair; History_Build with History_Floor holds the same guids nested,
    /// with one building over its floors.
    /// </summary>
    public class BuildingFloorRawData 
    {
        public string building_guid { get; set; }
        public string building_name { get; set; }
        public string floor_guid { get; set; }
        public string floor_name { get; set; }
    }

    /// <summary>
    /// Response with two separate trees: buildings over floors, and main systems over sub systems
    /// over devices.
    /// </summary>
    public class History_MainSubBuildFloor
    {
        public List<History_Build> history_Builds { get; set; }
        public List<History_Main_system> history_Main_Systems { get; set; }
    }

    public class History_Build
    {
        public string building_guid { get; set; }
        public string full_name { get; set; }
        public List<History_Floor> history_Floors { get; set; }
    }

    public class History_Floor 
    {
        public string floor_guid { get; set; }
        public string full_name { get; set; }
    }

    public class History_Main_system
    {
        public string main_system_tag { get; set; }
        public string full_name { get; set; }
        public List<History_Sub_system> History_Sub_systems { get; set; }
    }

    /// <summary>
    /// Holds the state colors, flashing values, texts and point settings once per sub system, with
    /// its devices in the device list, while HistoryDBMainSub repeats them on each row.
    /// </summary>
    public class History_Sub_system
    {
        public string sub_system_tag { get; set; }
        public string full_name { get; set; }
        public string device_normal_color { get; set; }
        public string device_close_color { get; set; }
        public string device_error_color { get; set; }
        public List<Device> device { get; set; }
        public string device_normal_flashing { get; set; }
        public string device_close_flashing { get; set; }
        public string device_error_flashing { get; set; }
        public string device_normal_text { get; set; }
        public string device_close_text { get; set; }
        public string device_error_text { get; set; }
        public string device_normal_point_name { get; set; }
        public string device_close_point_name { get; set; }
        public string device_error_point_name { get; set; }
        public string device_normal_point_value { get; set; }
        public string device_close_point_value { get; set; }
        public string device_error_point_value { get; set; }
        public string auth_code { get; set; }
    }
    /// <summary>
    /// Filter input: lists of selected sub systems, buildings and floors, plus one device name
    /// string.
    /// </summary>
    public class History_PostDevice
    {
        public List<string> SelectSub { get; set; }
        public List<string> SelectBuildings { get; set; }
        public List<string> SelectFloors { get; set; }
        public string Device_name { get; set; }
    }

    public class History_GetDevice
    {
        public string device_guid { get; set; }
        public string building_name { get; set; }
        public string main_name { get; set; }
        public string sub_name { get; set; }
        public string device_name { get; set; }
        public string device_number { get; set; }
    }

    public class History_GetItem
    { 
        public string building { get; set; }
        public string device_number { get; set; }
        public string device_name { get; set; }
        public string main_name { get; set; }
        public string sub_name { get; set; }
        public string device_guid { get; set; }
    }

    /// <summary>
    /// Wraps a list of History_GetItem rows under select_data.
    /// </summary>
    public class itemlist {
        public List<History_GetItem> select_data { get; set; }
    }

    public class History_PostItem
    {
        public string building_name { get; set; }
        public string device_number { get; set; }
        public string device_name { get; set; }
        public string item_name { get; set; }
        public string points { get; set; }
        public string unit { get; set; }
    }

    public class PostRealTimeCombination
    {
        public string account { get; set; }
        public string building_guid { get; set; }
    }

    /// <summary>
    /// One row per device in a combination, with the combination guid and name repeated on each
    /// row. RealTimeCombination holds the same data once per combination, with the devices in
    /// Details.
    /// </summary>
    public class RealTimeCombinationRawData 
    {
        public string Combination_guid { get; set; }
        public string Combination_full_name { get; set; }
        public string Device_guid { get; set; }
        public string Device_number { get; set; }
        public string Device_full_name { get; set; }
        public string Building_full_name { get; set; }
        public string Main_system_full_name { get; set; }
        public string Sub_system_full_name { get; set; }
    }

    public class RealTimeCombination
    {
        public string Combination_guid { get; set; }
        public string Combination_full_name { get; set; }
        public string Building_guid { get; set; }
        public string Userinfo_guid { get; set; }
        public List<RealTimeCombinationDetail> Details { get; set; }
    }

    public class RealTimeCombinationDetail
    {
        /// <summary>
        /// Repeats Combination_guid from the parent combination.
        /// </summary>
        public string Combination_guid { get; set; }
        public string Device_guid { get; set; }
        public string Device_number { get; set; }
        public string Device_full_name { get; set; }
        public string Building_full_name { get; set; }
        public string Main_system_full_name { get; set; }
        public string Sub_system_full_name { get; set; }
    }

    public class PostEditRealTimeCombination
    {
        public string Combination_guid { get; set; }
        public string Full_name { get; set; }
    }

    /// <summary>
    /// Carries the building, the combination guid and name, and the full detail list together,
    /// along with a byte Save_type.
    /// </summary>
    public class PostSaveRealTimeCombination
    {
        public string Building_guid { get; set; }
        public string Combination_guid { get; set; }
        public byte Save_type { get; set; }
        public string Full_name { get; set; }
        public List<RealTimeCombinationDetail> Details { get; set; }
    }

    public class PostHistoryFilterPanel
    {
        public string Account { get; set; }
        public string Building_guid { get; set; }
    }

    /// <summary>
    /// Start and end times are kept as strings. HistoryItems lists each Device_number_point string
    /// together with its unit.
    /// </summary>
    public class PostHistoryRawDataFilter
    {
        public string Start_timstamp { get; set; }
        public string End_timstamp { get; set; }
        public List<HistoryItem> HistoryItems { get; set; }
    }

    public class HistoryItem
    {
        public string Device_number_point { get; set; }
        public string Unit { get; set; }
    }

    public class DeviceItemInfo
    {
        public string Building_name { get; set; }
        public string Main_system_name { get; set; }
        public string Sub_system_name { get; set; }
        public string Device_number { get; set; }
        public string Device_name { get; set; }
        public string Item_name { get; set; }
        public string Points { get; set; }
        public string Unit { get; set; }
    }
    /// <summary>
    /// Adds a value and a timestamp, both strings, to the descriptive fields of DeviceItemInfo, so
    /// each row holds one value with its timestamp.
    /// </summary>
    public class HistoryRawData : DeviceItemInfo
    {
        public string Value{ get; set; }
        public string Timestamp { get; set; }
    }
    /// <summary>
    /// Holds typed values, unlike the string fields of HistoryRawData: a double value, DateTime
    /// timestamps, and an endtime that is nullable and can stay unset.
    /// </summary>
    public class HistoryExport
    {
        public string deviceName { get; set; }
        public double value { get; set; }
        public DateTime timestamp { get; set; }
        public DateTime starttime { get; set; }
        public DateTime? endtime { get; set; }
        public string dateType { get; set; }
        public string type { get; set; }
    }
}
