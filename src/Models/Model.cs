/*
 * Plain data shapes for the web API: alarm records and their filter, the building to main system
 * to sub system to floor to device menu trees, their flat row counterparts, floor and device
 * lists, and device operation records. Almost every member is an auto-property. Among the members
 * declared here, computed ones exist only in Alert, DeviceLists and DeviceOpeRecord. Those turn
 * stored codes or DateTime values into display text each time they are read. Because the JSON
 * serializer reads every public getter, a code with no label fails serialization of the whole
 * object, not just that property.
 */
using System;
using System.Collections.Generic;

namespace FrontendWebApi.Models
{
    /// <summary>
    /// One flat pairing of a building with one main system. AlarmRecordPanel and MainSystemPanel
    /// carry the same four fields in nested form, with main-system pairs listed under a single
    /// building. A building with three main systems is therefore either three of these objects or
    /// one panel whose mainSystemPanels list has three entries.
    /// </summary>
    public class AlarmRecordPanelRawData
    {
        public string building_guid { get; set; }
        public string building_name { get; set; }
        public string main_system_guid { get; set; }
        public string main_system_name { get; set; }
    }
    public class AlarmRecordPanel
    {
        public string building_guid { get; set; }
        public string building_name { get; set; }
        public List<MainSystemPanel> mainSystemPanels { get; set; }
    }
    public class MainSystemPanel
    {
        public string main_system_guid { get; set; }
        public string main_system_name { get; set; }
    }
    /// <summary>
    /// Timestamps are kept as strings rather than DateTime, so their format is whatever the filler
    /// supplies. ackState is a byte here, while Alert.ackState is text such as "Acked".
    /// </summary>
    public class AlarmRecord
    {
        public string device_number { get; set; }
        public string device_point { get; set; }
        public string alarm_path { get; set; }
        public string msgText { get; set; }
        public string alarm_timestamp { get; set; }
        public int priority { get; set; }
        public string normal_timestamp { get; set; }
        public byte ackState { get; set; }
        public string ackText { get; set; }
        public string alarm_className { get; set; }
        public string userAccount { get; set; }
    }
    /// <summary>
    /// Adds only device_name, so an instance can be passed anywhere an AlarmRecord is expected.
    /// </summary>
    public class AlarmRecordFullInfo : AlarmRecord
    {
        public string device_name { get; set; }
    }
    /// <summary>
    /// Start and end bounds are strings, not DateTime. IsSolve and IsAck are bytes, so they read 0
    /// when a request omits them. Main_system_guids stays null when omitted, not empty.
    /// </summary>
    public class AlarmRecordFilter
    {
        public string StartTimestamp { get; set; }
        public string EndTimestamp { get; set; }
        public string Building_guid { get; set; }
        public List<string> Main_system_guids { get; set; }
        public byte IsSolve { get; set; }
        public byte IsAck { get; set; }
    }
    /// <summary>
    /// Unlike AlarmRecord, the timestamp here is a real DateTime and the alarm class text sits in
    /// alarmClass_txt.
    /// </summary>
    public class VAlarmRecord
    {
        public DateTime timestamp { get; set; }
        public int id { get; set; }
        public int priority { get; set; }
        public string alarmClass_txt { get; set; }
        public string device_name { get; set; }
        public string errMsg { get; set; }
        public string uuid { get; set; }
    }
    public class Alert
    {
        public string buildingFloorName { get; set; }

        public string uuid { get; set; }
        /// <summary>
        /// 警報類型 可能為 高電壓、低電壓、異常 ..等等
        /// </summary>
        public string alarmClass { get; set; }
        /// <summary>
        /// 警報內容 (文字型態)
        /// </summary>
        public string msgText { get; set; }
        /// <summary>
        /// 發出警報的裝置路徑 (中文字)
        /// </summary>
        public string sourceName_zh { get; set; }
        /// <summary>
        /// 警報確認狀態(除確認)
        /// </summary>
        public string ackState { get; set; }

        /// <summary>
        /// 警報時間
        /// </summary>
        public DateTime timestamp { get; set; }
        /// <summary>
        /// 警報對應的表單編號
        /// </summary>
        public string formId { get; set; }
        /// <summary>
        /// Builds a new two-entry dictionary on every read and indexes it with ackState using the
        /// default case-sensitive comparer. Only "Acked" and "Unacked" give a label. Any other text
        /// throws KeyNotFoundException, and a null ackState throws ArgumentNullException. Either
        /// error also surfaces when the whole Alert is serialized.
        /// </summary>
        public string ackState_zh
        {
            get
            {
                var ackStateDic = new Dictionary<string, string>
                {
                    {"Acked","確認" },
                    {"Unacked","未確認" }
                };
                return ackStateDic[ackState];
            }
        }
        /// <summary>
        /// Always reflects timestamp, rendered with the current culture's default pattern. The
        /// empty setter discards anything assigned, so deserialized input cannot change this value.
        /// </summary>
        public string created_at { get { return timestamp.ToString(); } set { } }
        /// <summary>
        /// Parses created_at back with the same current culture and re-renders it as year-month-day
        /// with 24-hour time. A timestamp at quarter past three in the afternoon ends in 15:15:00.
        /// Its setter writes into created_at, whose setter ignores the value, so this property also
        /// derives only from timestamp.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Created_at")] // camelCase would give it created_at's name
        public string Created_at { get { return Convert.ToDateTime(created_at).ToString("yyyy-MM-dd HH:mm:ss"); } set { created_at = value; } }
    }
    public class FindFormId
    {
        public string uuid { get; set; }
    }
    public class Weateher
    {
        public string WxText { get; set; }
        public string Wx { get; set; }
        public int Temp { get; set; }
        public int RH { get; set; }
    }
    public class DefaultBuilding
    {
        public string ip_address { get; set; }
        public string ip_port { get; set; }
    }
    /// <summary>
    /// The b-prefixed names bfull_name and bpriority carry what Building keeps as full_name and
    /// priority.
    /// </summary>
    public class Buildingsql
    {
        public string building_guid { get; set; }

        public string bfull_name { get; set; }

        public string ip_address { get; set; }

        public int bpriority { get; set; }
    }
    /// <summary>
    /// One flat row holding a building, one main system and one sub system side by side.
    /// mafull_name, mapriority and code correspond to Main_system's full_name, priority and code.
    /// subfull_name and subpriority correspond to the sub-system's full_name and priority. The
    /// remaining fields repeat the sub-system display settings found on Sub_system and
    /// Sub_systemGuid.
    /// </summary>
    public class BuildMenuSql : Buildingsql
    {
        public string main_system_guid { get; set; }

        public string sub_system_guid { get; set; }

        public byte drawing { get; set; }

        public byte icon_click { get; set; }

        public string icon_click_url { get; set; }

        public string system_url { get; set; }

        public string mafull_name { get; set; }

        public int mapriority { get; set; }

        public string code { get; set; }

        public string subfull_name { get; set; }

        public int subpriority { get; set; }

        public byte planimetric_click { get; set; }

        public string planimetric_floor_guid { get; set; }

        public string riser_diagram_url { get; set; }

        public string device_building_tag { get; set; }

        public string device_system_tag { get; set; }

        public byte OpenTab { get; set; }
    }
    /// <summary>
    /// Floor extended with the three guids that place it under a building, main system and sub
    /// system.
    /// </summary>
    public class Floorsql : Floor
    {
        public string main_system_guid { get; set; }
        public string sub_system_guid { get; set; }
        public string building_guid { get; set; }
    }
    public class Devicesql : Device
    {
        public string main_system_guid { get; set; }

        public string sub_system_guid { get; set; }

        public string building_guid { get; set; }

        public string floor_guid { get; set; }

    }
    public class GetSubPost
    {
        public string main_system_tag { get; set; }
        public string sub_system_tag { get; set; }
        public string building_tag { get; set; }
        public string device_system_value { get; set; }
        public string device_system_category_layer3 { get; set; }
        public string show_cctv { get; set; }
    }
    /// <summary>
    /// Root of the nested menu tree. A Building holds Main_system items, and each holds
    /// Sub_systemGuid items. Every level carries an integer priority, but nothing in these classes
    /// sorts the lists. common is a plain string list, not further objects.
    /// </summary>
    public class Building
    {
        public string building_guid { get; set; }

        public string full_name { get; set; }

        public string ip_address { get; set; }

        public int priority { get; set; }

        public string device_building_tag { get; set; }

        public List<Main_system> main_system { get; set; }

        public List<string> common { get; set; }
    }
    public class Main_system
    {
        public string main_system_guid { get; set; }

        public string full_name { get; set; }

        public int priority { get; set; }

        public string code { get; set; }

        /// <summary>
        /// Although the property is named Sub_system, its items are Sub_systemGuid objects, not the
        /// Sub_system class declared below.
        /// </summary>
        public List<Sub_systemGuid> Sub_system { get; set; }
    }
    public class Sub_systemGuid
    {
        public string sub_system_guid { get; set; }

        public string full_name { get; set; }

        public int priority { get; set; }

        public string device_system_tag { get; set; }

        public byte OpenTab { get; set; }
        public string system_url { get; set; }
    }
    /// <summary>
    /// Richer sub-system shape than Sub_systemGuid. It carries drawing, icon-click and planimetric
    /// settings plus its own Floors list, which continues the tree down to devices.
    /// </summary>
    public class Sub_system
    {
        public string sub_system_guid { get; set; }

        public string full_name { get; set; }

        public int priority { get; set; }

        public byte drawing { get; set; }

        public byte icon_click { get; set; }

        public string icon_click_url { get; set; }

        public string system_url { get; set; }

        public List<Floor> Floors { get; set; }

        public byte planimetric_click { get; set; }

        public string planimetric_floor_guid { get; set; }

        public string riser_diagram_url { get; set; }
    }
    /// <summary>
    /// Next to last level of the Sub_system tree. devices holds full Device records, and
    /// InitMapName and Floor_map_name are two separate strings.
    /// </summary>
    public class Floor
    {
        public string floor_guid { get; set; }

        public string full_name { get; set; }

        public string InitMapName { get; set; }

        public string Floor_map_name { get; set; }

        public int priority { get; set; }

        public List<Device> devices { get; set; }
    }
    public class PostTagName
    {
        public string building_guid { get; set; }
        public string main_system_guid { get; set; }
        public string sub_system_guid { get; set; }
    }
    public class BuildingSystemTagName
    {
        public string device_building_tag { get; set; }
        public string device_system_tag { get; set; }
    }
    public class DeviceFloor : Device
    {
        public string floor_guid { get; set; }
    }
    /// <summary>
    /// Flat device record that also stores its building, main system, sub system and floor guids.
    /// It defines three display states (normal, close and error). Each state has text, point name,
    /// point column, point value, color and a byte flashing flag, and the error state adds a byte
    /// independent flag. Device_nodes and deviceItems nest child records under the device.
    /// </summary>
    public class Device
    {
        public byte status { get; set; }

        public string device_guid { get; set; }

        public string building_guid { get; set; }

        public string main_system_guid { get; set; }

        public string sub_system_guid { get; set; }

        public string floor_guid { get; set; }

        public string device_coordinate { get; set; }

        public string full_name { get; set; }

        public string device_number { get; set; }

        public string device_master_number { get; set; }

        public string device_master_full_name { get; set; }

        public string device_master_icon { get; set; }

        public string device_model { get; set; }

        public string device_area_tag { get; set; }

        public string device_building_tag { get; set; }

        public string device_system_tag { get; set; }

        public string device_floor_tag { get; set; }

        public string device_name { get; set; }

        public string device_name_tag { get; set; }

        public string device_serial_tag { get; set; }

        public string device_last_name { get; set; }

        public string device_system_category_layer3 { get; set; }

        public string device_ip { get; set; }

        public string device_port { get; set; }

        public string device_image { get; set; }

        public string device_normal_text { get; set; }

        public string device_normal_point_name { get; set; }

        public string device_normal_point_col { get; set; }

        public string device_normal_point_value { get; set; }

        public string device_normal_color { get; set; }

        public byte device_normal_flashing { get; set; }

        public string device_close_text { get; set; }

        public string device_close_point_name { get; set; }

        public string device_close_point_col { get; set; }

        public string device_close_point_value { get; set; }
        public string device_close_color { get; set; }

        public byte device_close_flashing { get; set; }

        public string device_error_text { get; set; }

        public string device_error_point_name { get; set; }

        public string device_error_point_col { get; set; }

        public string device_error_point_value { get; set; }

        public string device_error_color { get; set; }

        public byte device_error_flashing { get; set; }

        public byte device_error_independent { get; set; }

        public int priority { get; set; }

        public byte icon_click { get; set; }

        public string icon_click_url { get; set; }

        public int icon_click_url_width { get; set; }

        public int icon_click_url_height { get; set; }

        public string DeviceURL { get; set; }

        public string point_name { get; set; }
        public string points { get; set; }

        public byte points_is_bool { get; set; }

        public List<DeviceNode> Device_nodes { get; set; }

        public List<DeviceItem> deviceItems { get; set; }
    }
    public class DeviceNode : Actor
    {
        public string Device_node_guid { get; set; }
        public string Device_guid { get; set; }
        public string Device_node_full_name { get; set; }
        public string Device_node_coordinate { get; set; }
        public int Priority { get; set; }
    }
    public class DeviceItem
    {
        public string full_name { get; set; }
        public string points { get; set; }
        public string unit { get; set; }
        public string parent_path { get; set; }

    }
    /// <summary>
    /// Groups Device records under one floor_guid.
    /// </summary>
    public class DeviceList
    {
        public string floor_guid { get; set; }

        public List<Device> device { get; set; }
    }
    public class BuildInfo : Actor
    {
        public string Building_tag { get; set; }
        public string Full_name { get; set; }
        public string Ip_address { get; set; }
        public Byte FloorNum { get; set; }

    }
    /// <summary>
    /// BuildingMenu plus the urn_3D string, with every other field inherited unchanged.
    /// </summary>
    public class BuildBuildingMenu : BuildingMenu
    {
        public string urn_3D { get; set; }
    }
    /// <summary>
    /// The left_ and right_ groups repeat the same set of settings. Most are nullable short or int,
    /// so an unset value stays null. right_planimetric_click is a plain short, so it reads 0 when
    /// unset. The audit fields created_at and updated_at are strings.
    /// </summary>
    public class BuildingMenu
    {
        public string building_tag { get; set; }

        public string main_system_tag { get; set; }

        public string sub_system_tag { get; set; }

        public short? left_drawing { get; set; }

        public short? left_icon_click { get; set; }

        public string left_icon_click_url { get; set; }

        public int? left_icon_click_url_width { get; set; }

        public int? left_icon_click_url_height { get; set; }

        public short? left_planimetric_click { get; set; }

        public string left_planimetric_floor_guid { get; set; }

        public string left_system_url { get; set; }

        public string left_riser_diagram_url { get; set; }

        public short? right_drawing { get; set; }

        public short? right_icon_click { get; set; }

        public string right_icon_click_url { get; set; }

        public int? right_icon_click_url_width { get; set; }

        public int? right_icon_click_url_height { get; set; }

        public short right_planimetric_click { get; set; }

        public string right_planimetric_floor_guid { get; set; }

        public string right_system_url { get; set; }

        public string right_riser_diagram_url { get; set; }

        public string device_building_tag { get; set; }

        public string device_system_tag { get; set; }

        public short? OpenTab { get; set; }

        public short? is_link { get; set; }

        public string created_by { get; set; }

        public string created_at { get; set; }

        public string updated_by { get; set; }

        public string updated_at { get; set; }
    }
    public class WorkOrderGraph
    {
        public int DoneCnt { get; set; }
        public int NotDoneCnt { get; set; }
        public int DispatchCnt { get; set; }
        public int NotDispatchCnt { get; set; }

    }
    public class FindDevice
    {
        public string main_system_tag { get; set; }

        public string sub_system_tag { get; set; }

        public string building_tag { get; set; }

        public string floor_tag { get; set; }

        public string device_guid { get; set; }

        public string device_number { get; set; }
    }
    public class BuildList
    {
        public string full_name { get; set; }
        public string building_tag { get; set; }
        /// <summary>
        /// 3D模型路徑
        /// </summary>
        public string urn_3D { get; set; }
    }
    /// <summary>
    /// One floor with its map names, urn_3D string and its devices as DeviceLists items.
    /// </summary>
    public class FloorList
    {
        public string full_name { get; set; }
        public string floor_tag { get; set; }
        public string floor_guid { get; set; }
        public string map_name { get; set; }
        public string floor_map_name { get; set; }
        /// <summary>
        /// 3D模型路徑
        /// </summary>
        public string urn_3D { get; set; }
        public List<DeviceLists> device_list { get; set; }
    }
    /// <summary>
    /// Device shape used inside FloorList. status holds the numeric code as text, and the flashing
    /// flags are strings here, while Device uses bytes.
    /// </summary>
    public class DeviceLists
    {
        public string device_guid { get; set; }
        public string device_number { get; set; }
        public string full_name { get; set; }
        public string device_coordinate { get; set; }
        public string device_coordinate_3d { get; set; }
        public string status { get; set; }
        public int priority { get; set; }
        /// <summary>
        /// Maps status through a dictionary rebuilt on every read. "0" maps to the closed label,
        /// "1" to normal and "2" to abnormal. A status of "3", an empty string or a number with
        /// spaces throws KeyNotFoundException, and null throws ArgumentNullException. Serializing a
        /// FloorList therefore fails if any device in it has such a status.
        /// </summary>
        public string device_status
        {
            get
            {
                Dictionary<string, string> statusDic = new Dictionary<string, string>
                {
                    {"0","關閉" },
                    {"1","正常" },
                    {"2","異常" }
                };
                return statusDic[status];
            }
        }
        public string device_image { get; set; }
        public string device_image_url { get; set; }
        public string device_normal_point_id { get; set; }
        public string device_normal_point_guid { get; set; }
        public string device_normal_point_col { get; set; }
        public string device_normal_point_name { get; set; }
        public string device_normal_point_value { get; set; }
        public string device_normal_flashing { get; set; }
        public string device_close_point_id { get; set; }
        public string device_close_point_guid { get; set; }
        public string device_close_point_col { get; set; }
        public string device_close_point_name { get; set; }
        public string device_close_point_value { get; set; }
        public string device_close_flashing { get; set; }
        public string device_error_point_id { get; set; }
        public string device_error_point_guid { get; set; }
        public string device_error_point_col { get; set; }
        public string device_error_point_name { get; set; }
        public string device_error_point_value { get; set; }
        public string device_error_flashing { get; set; }
        public string room_dbid { get; set; }
        public string forge_dbid { get; set; }
        public List<DeviceNode> Device_nodes { get; set; }
    }
    /// <summary>
    /// Subset of DeviceLists with identity, coordinates, priority and forge_dbid, but no status or
    /// point fields.
    /// </summary>
    public class DeviceBaseList
    {
        public string device_guid { get; set; }
        public string device_number { get; set; }
        public string full_name { get; set; }
        public string device_coordinate { get; set; }
        public string device_coordinate_3d { get; set; }
        public int priority { get; set; } 
        public string forge_dbid { get; set; }
    }
    public class DeviceBaseInfo
    {
        public string device_number { get; set; }
        public string device_coordinate { get; set; }
        public string device_coordinate_3d { get; set; }
        public string full_name { get; set; }
        public string device_ip { get; set; }
    }
    /// <summary>
    /// Operation history entry for a device node, with raw DateTime values plus preformatted string
    /// copies for display.
    /// </summary>
    public class DeviceOpeRecord
    {
        public string fix_do { get; set; }
        public Byte work_type { get; set; }
        /// <summary>
        /// Looks up work_type in a dictionary built on each read. 1 gives the maintenance label and
        /// 2 the repair label. Any other byte, including the default 0 of an unfilled record,
        /// throws KeyNotFoundException.
        /// </summary>
        public string work_type_name
        {
            get
            {
                Dictionary<Byte, string> typeDic = new Dictionary<Byte, string>
                {
                    { 1,"保養"},
                    {2,"維修" }
                };
                return typeDic[work_type];
            }
        }

        public string work_person_name { get; set; }

        public DateTime finish_time { get; set; }

        public DateTime created_at { get; set; }
        /// <summary>
        /// These two getters render the stored DateTime values with a fixed year-month-day, 24-hour
        /// pattern, unlike Alert.created_at, which uses the culture default. A finish at five past
        /// two in the afternoon shows its time part as 14:05:00.
        /// </summary>
        public string createdAt { get { return created_at.ToString("yyyy-MM-dd HH:mm:ss"); } }
        public string finishTime { get { return finish_time.ToString("yyyy-MM-dd HH:mm:ss"); } }

        public string device_node_guid { get; set; }

        public string device_node_name { get; set; }
    }
}
