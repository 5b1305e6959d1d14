/*
 * Request and response shapes for emergency handling: device groups, buildings and floors, device
 * menus, emergency settings and steps, contacts, alarms, renaming and records. Device groups come
 * as flat EmergencyDeviceGroup rows, and the nested GetDeviceGroup, GroupBuildings, GroupFloor,
 * GroupLayer2 and GroupLayer3 classes hold a tree with device counts at most levels. The setting
 * and record types build on one another by inheritance, and each subclass adds joined names or
 * keys. The record types inherit Actor, so their creation and update times are reformatted each
 * time they are read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FrontendWebApi.Models
{
    /// <summary>
    /// One flat group row. The first five fields are keys, device_amount is the count, and the last
    /// five fields hold the names that go with those keys. Every string starts as null and the
    /// count starts at 0.
    /// </summary>
    public class EmergencyDeviceGroup {
        public string device_disaster { get; set; } = null;
        public string device_building_guid { get; set; } = null;
        public string device_floor_guid { get; set; } = null;
        public string device_system_category_layer2 { get; set; } = null;
        public string device_system_category_layer3 { get; set; } = null;
        public int device_amount { get; set; } = 0;

        public string disater_name { get; set; } = null;
        public string building_name { get; set; } = null;
        public string floor_name { get; set; } = null;
        public string system_category_layer2 { get; set; } = null;
        public string system_category_layer3 { get; set; } = null;
    }

    /// <summary>
    /// Top of the group tree: the inherited Name and Value identify the entry, and groupBuildings
    /// holds its buildings. The nested lists start as null, not empty, so code that walks the tree
    /// must check each level before it iterates.
    /// </summary>
    public class GetDeviceGroup : KeyValue {
        public List<GroupBuildings> groupBuildings { get; set; } = null;
    }
     
    public class GroupBuildings
    {
        public string guid { get; set; } = null;
        public string name { get; set; } = null;
        /// <summary>
        /// GroupBuildings, GroupLayer2 and GroupLayer3 each carry a count, but GroupFloor has none.
        /// </summary>
        public int device_amount { get; set; } = 0;
        public List<GroupFloor> groupFloors { get; set; } = null;
    }

    public class GroupFloor
    {
        public string guid { get; set; } = null;
        public string name { get; set; } = null;
        public List<GroupLayer2> groupLayer2s { get; set; } = null;
    }

    public class GroupLayer2
    {
        public string value { get; set; } = null;
        public string name { get; set; } = null;
        public int device_amount { get; set; } = 0;
        public List<GroupLayer3> groupLayer3s { get; set; } = null;
    }

    public class GroupLayer3
    {
        public string value { get; set; } = null;
        public string name { get; set; } = null;
        public int device_amount { get; set; } = 0;
    }

    public class building_floor
    {
        public string floor_guid { get; set; }
        public string floorname { get; set; }
        public string building_guid { get; set; }
        public string buildingname { get; set; }
    }

    /// <summary>
    /// Holds the same building and floor guid and name pairs as building_floor, but nested, with
    /// the floors listed under their building.
    /// </summary>
    public class BuildingToF
    {
        public string building_guid { get; set; }
        public string building_name { get; set; }
        public List<FloorForB> floors { get; set; }
    }
    public class FloorForB {
        public string floor_guid { get; set; }
        public string floor_name { get; set; }
    }

    public class deviceMenu
    {
        public string device_guid { get; set; }
        public string device_number { get; set; }
        public string device_name { get; set; }
        public string building_guid { get; set; }
        public string building_name { get; set; }
        public string ip_address { get; set; }
        public string layer2 { get; set; }
        public string layer2_name { get; set; }
        public string layer3 { get; set; }
        public string layer3_name { get; set; }
        /// <summary>
        /// disaster is an integer while most keys in this class are strings; disaster_name carries
        /// its name.
        /// </summary>
        public int disaster { get; set; }
        public string disaster_name { get; set; }
        public string floorname { get; set; }
        public string alarm_timestamp { get; set; }
        public string function { get; set; }
        public string floorguid { get; set; }
    }

    /// <summary>
    /// Filter input: several disasters, one building, and lists of floors and layer-3 values.
    /// </summary>
    public class selectdevice
    {
        public List<int> select_disasters { get; set; }
        public string selectbuilding { get; set; }
        public List<string> select_Floors { get; set; }
        public List<string> select_Layer3 { get; set; }
    }

    public class Eventpost
    {
        public int disaster { get; set; }
        public string build { get; set; }
        public byte type { get; set; }
        public string device { get; set; }
    }

    public class EmergencySetting
    {
        public string emergency_guid { get; set; }
        public int priority { get; set; }
        public int big_setting { get; set; }
        public string full_name { get; set; }
        public string set_doing { get; set; }
        public string url_text { get; set; }
        public string url_link { get; set; }
        public byte not_answer { get; set; }
    }

    /// <summary>
    /// Each subclass adds one field. This one adds the name for big_setting, and
    /// EmergencyitemWithguid adds the item guid, so the item type also carries every setting field.
    /// </summary>
    public class EmergencySettingTable : EmergencySetting
    {
        public string big_setting_name { get; set; }
    }

    public class EmergencyitemWithguid : EmergencySettingTable
    {
        public string emergency_item_guid { get; set; }
    }

    /// <summary>
    /// Unlike EmergencySetting, big_setting is a string here. This type ties the setting to an
    /// event through event_guid.
    /// </summary>
    public class Emergencyitempost
    {
        public string emergency_guid { get; set; }
        public string big_setting { get; set; }
        public string step_setting { get; set; }
        public string event_guid { get; set; }
        public byte make_item { get; set; }
    }

    public class Itempost
    {
        public string eventguid { get; set; }
        public byte choose { get; set; }
        public string reason { get; set; }
    }

    public class Eventitem
    {
        public string big_setting { get; set; }
        public string step_setting { get; set; }
        public byte finished { get; set; }

        /// <summary>
        /// Stores the raw text. The getter parses it with Convert.ToDateTime on every read and
        /// returns it as yyyy-MM-dd HH:mm:ss on a 24-hour clock, so an input time of 8:07 PM reads
        /// back as 20:07:00. A null value reads back as the minimum DateTime, and text that cannot
        /// be parsed throws FormatException from the getter, not from the setter.
        /// </summary>
        private string updated_at;

        public string Updated_at
        {
            get { return Convert.ToDateTime(updated_at).ToString("yyyy-MM-dd HH:mm:ss"); }

            set { updated_at = value; }
        }

        public string reason { get; set; }
    }

    public class EmergencyContact
    {
        public string emergency_member_guid { get; set; }
        /// <summary>
        /// grouping and department are integer keys; EmergencyContactTable adds their names as
        /// groupingName and departmentName.
        /// </summary>
        public int grouping { get; set; }
        public string full_name { get; set; }
        public int department { get; set; }
        public string phone { get; set; }
        public string lineid { get; set; }
        public string email { get; set; }
    }

    public class EmergencyContactTable : EmergencyContact
    {
        public string groupingName { get; set; }
        public string departmentName { get; set; }
    }

    public class AlarmObj {
        public List<AlarmorionString> alarmorion { get; set; }
        public List<BuildingAlarmDeviceAmount> buildingAlarmDeviceAmount { get; set; }
    }

    public class AlarmorionString
    {
        public string device_number { get; set; }

        public string alarm_timestamp { get; set; }

        /// <summary>
        /// Defaults to 1, so an entry built without setting finish holds 1.
        /// </summary>
        public byte finish { get; set; } = 1;
    }
    public class BuildingAlarmDeviceAmount
    {
        public string building_guid { get; set; }
        public int device_amount { get; set; }
    }

    public class ChangeName {
        public string TagName { get; set; }
        public string ChangeN { get; set; }
        public byte ChooseTable { get; set; } 
        }
    public class ChangeNameRole {
        public string Account { get; set; }
        public string Building_guid { get; set; }
    }

    public class SaveGrouping
    {
        public int id { get; set; }
        public int priority { get; set; }
        public string name { get; set; }
        public string disaster { get; set; }
        public byte verify { get; set; }
    }

    /// <summary>
    /// Has no members, so it carries no data of its own.
    /// </summary>
    public class EmergencyRecord { 
    }

    /// <summary>
    /// dateranger holds the whole date range in a single string.
    /// </summary>
    public class EmergencyRecordEventPost {
        public int selectaDisaster { get; set; }
        public string selectaBuild { get; set; }
        public int selectaType { get; set; }
        public string dateranger { get; set; }
    }


    /// <summary>
    /// Inherits Actor, so Created_at and Updated_at are normalized when read.
    /// EmergencyRecordEventTable adds the disaster, device and building names for the keys held
    /// here.
    /// </summary>
    public class EmergencyRecordEvent : Actor { 
        public string emergency_event_guid { get; set; }
        public int disaster { get; set; }
        public string device_guid { get; set; }
        public string building_guid { get; set; }
        public byte type { get; set; }
    }

    public class EmergencyRecordEventTable : EmergencyRecordEvent {
        public string disaster_name { get; set; }
        public string device_name { get; set; }
        public string building_name { get; set; }
    }

    public class EmergencyRecordItem : Actor {
        public string emergency_item_guid { get; set; }
        public string big_setting { get; set; }
        public string step_setting { get; set; }
        public byte finished { get; set; }
        public string reason { get; set; }
    }


    /// <summary>
    /// priority is a string here, unlike the integer priorities elsewhere in this file.
    /// </summary>
    public class ElecSubSystem
    {
        public string MainSubTag { get; set; }
        public string system_device_tag { get; set; }
        public string system_remark { get; set; }
        public string priority { get; set; }
    }
    }
