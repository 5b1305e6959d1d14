CREATE DATABASE IF NOT EXISTS taipei_dome DEFAULT CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE taipei_dome;

-- MariaDB schema and minimal seed for FrontendWebApi (database taipei_dome).
-- Server: lower_case_table_names=1, time zone +08:00.
-- Conventions: guid columns VARCHAR(36) (CHAR(36) would come back as System.Guid);
-- flags TINYINT (TINYINT(1) would come back as bool); everything the inserts do not
-- always write is NULL-able or has a default.

-- ===================================================================
-- Accounts and permissions
-- ===================================================================

-- Login, User, Utility, Build, DeviceManage, History, AlarmRecord, OntimeAlarmDeviceRawData, Operation, EmergencyDevice
-- (userinfo_guid must stay the first column: `select *` read as a string takes the first column).
-- No ShowView column: the User model's ShowView is a List<string>.
CREATE TABLE userinfo (
    userinfo_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    account VARCHAR(255) NULL,
    password VARCHAR(255) COLLATE utf8mb4_bin NULL,
    full_name VARCHAR(255) NULL,
    email VARCHAR(255) NULL,
    phone VARCHAR(255) NULL,
    tel VARCHAR(255) NULL,
    role_guid VARCHAR(36) NULL,
    status TINYINT NOT NULL DEFAULT 1,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- User (roles; layer 0 = top manager, 1 = ordinary)
CREATE TABLE role (
    role_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    full_name VARCHAR(255) NULL,
    layer TINYINT NOT NULL DEFAULT 1,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- User, Utility, Build, DeviceManage, History, AlarmRecord, OntimeAlarmDeviceRawData
CREATE TABLE role_auth (
    role_guid VARCHAR(36) NULL,
    AuthCode VARCHAR(255) NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- User, Utility, Build, DeviceManage, History, AlarmRecord, OntimeAlarmDeviceRawData
-- ShowView holds either a variable.id (layer3 row) or a sub_system_guid, hence VARCHAR.
CREATE TABLE auth_page (
    AuthCode VARCHAR(255) NOT NULL PRIMARY KEY,
    AuthType TINYINT NOT NULL DEFAULT 1,
    MainName VARCHAR(255) NULL,
    SubName VARCHAR(255) NULL,
    building_tag VARCHAR(255) NULL,
    building_guid VARCHAR(36) NULL,
    ShowView VARCHAR(255) NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Login, User, Utility, DeviceManage, History, Operation, GraphManage, Emergency*, EnergeManage (settings and pick lists)
CREATE TABLE variable (
    id INT AUTO_INCREMENT PRIMARY KEY,
    system_type VARCHAR(255) NULL,
    system_key VARCHAR(255) NULL,
    system_value VARCHAR(255) NULL,
    system_parent_id INT NULL,
    system_priority INT NULL DEFAULT 0,
    system_remark VARCHAR(255) NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- User (SaveUser's "new account" message, ptvg2)
CREATE TABLE message (
    id INT AUTO_INCREMENT PRIMARY KEY,
    task_type TINYINT NOT NULL DEFAULT 0,
    recipient_name VARCHAR(255) NULL,
    recipient_phone VARCHAR(255) NULL,
    recipient_email VARCHAR(255) NULL,
    message_content TEXT NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- ===================================================================
-- Buildings, systems, floors, menus
-- ===================================================================

-- Build, DeviceManage, User, Utility, History, AlarmRecord, Operation, Emergency*, RescueDevice
-- (no main_system/common columns: the Building model has List properties with those names)
CREATE TABLE building (
    building_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    building_tag VARCHAR(255) NULL,
    full_name VARCHAR(255) NULL,
    ip_address VARCHAR(255) NULL,
    ip_port VARCHAR(255) NULL,
    area_tag VARCHAR(255) NULL,
    orgName_3D VARCHAR(255) NULL,
    extName_3D VARCHAR(255) NULL,
    urn_3D VARCHAR(500) NULL,
    priority INT NOT NULL DEFAULT 0,
    status TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build, DeviceManage, History, Operation, EmergencyDevice, RescueDevice
-- (no devices column: the Floor model has a List property with that name)
CREATE TABLE floor (
    floor_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    building_guid VARCHAR(36) NULL,
    building_tag VARCHAR(255) NULL,
    full_name VARCHAR(255) NULL,
    InitMapName VARCHAR(255) NULL,
    floor_map_name VARCHAR(255) NULL,
    urn_3D VARCHAR(500) NULL,
    priority INT NOT NULL DEFAULT 0,
    status TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetMenu, GetSubSystem, GetBuildingAndSystemTagName, GetDevice), DeviceManage (GetMainSub, GetBuildMenu, GetLigSchList), AlarmRecord
CREATE TABLE building_menu (
    building_guid VARCHAR(36) NULL,
    main_system_guid VARCHAR(36) NULL,
    sub_system_guid VARCHAR(36) NULL,
    building_tag VARCHAR(255) NULL,
    main_system_tag VARCHAR(255) NULL,
    sub_system_tag VARCHAR(255) NULL,
    device_building_tag VARCHAR(255) NULL,
    device_system_tag VARCHAR(255) NULL,
    drawing TINYINT NOT NULL DEFAULT 0,
    icon_click TINYINT UNSIGNED NOT NULL DEFAULT 0,
    icon_click_url VARCHAR(500) NULL,
    icon_click_url_width INT NULL,
    icon_click_url_height INT NULL,
    planimetric_click TINYINT NOT NULL DEFAULT 0,
    planimetric_floor_guid VARCHAR(36) NULL,
    system_url VARCHAR(500) NULL,
    riser_diagram_url VARCHAR(500) NULL,
    OpenTab TINYINT NOT NULL DEFAULT 0,
    is_link SMALLINT NULL,
    left_drawing SMALLINT NULL,
    left_icon_click SMALLINT NULL,
    left_icon_click_url VARCHAR(500) NULL,
    left_icon_click_url_width INT NULL,
    left_icon_click_url_height INT NULL,
    left_planimetric_click SMALLINT NULL,
    left_planimetric_floor_guid VARCHAR(36) NULL,
    left_system_url VARCHAR(500) NULL,
    left_riser_diagram_url VARCHAR(500) NULL,
    right_drawing SMALLINT NULL,
    right_icon_click SMALLINT NULL,
    right_icon_click_url VARCHAR(500) NULL,
    right_icon_click_url_width INT NULL,
    right_icon_click_url_height INT NULL,
    right_planimetric_click SMALLINT NULL,
    right_planimetric_floor_guid VARCHAR(36) NULL,
    right_system_url VARCHAR(500) NULL,
    right_riser_diagram_url VARCHAR(500) NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetMenu), History, AlarmRecord
CREATE TABLE main_system (
    main_system_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    main_system_tag VARCHAR(255) NULL,
    full_name VARCHAR(255) NULL,
    code VARCHAR(255) NULL,
    priority INT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetMenu, GetSubSystem), History
CREATE TABLE sub_system (
    sub_system_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    main_system_guid VARCHAR(36) NULL,
    sub_system_tag VARCHAR(255) NULL,
    full_name VARCHAR(255) NULL,
    priority INT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetMenu, GetSubSystem), DeviceManage (GetFloor, GetDeviceList)
CREATE TABLE sub_system_floor (
    building_guid VARCHAR(36) NULL,
    building_tag VARCHAR(255) NULL,
    main_system_guid VARCHAR(255) NULL,
    main_system_tag VARCHAR(255) NULL,
    sub_system_guid VARCHAR(36) NULL,
    sub_system_tag VARCHAR(255) NULL,
    floor_guid VARCHAR(36) NULL,
    floor_tag VARCHAR(255) NULL,
    status TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- ===================================================================
-- Devices
-- ===================================================================

-- Build, DeviceManage, User, Utility, History, AlarmRecord, Operation, EmergencyDevice/Record, LightSchedule, v_alarm
-- (no Device_nodes/deviceItems columns: List properties of the Device model)
CREATE TABLE device (
    device_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    building_guid VARCHAR(36) NULL,
    main_system_guid VARCHAR(36) NULL,
    sub_system_guid VARCHAR(36) NULL,
    floor_guid VARCHAR(36) NULL,
    device_number VARCHAR(255) NULL,
    full_name VARCHAR(255) NULL,
    device_model VARCHAR(255) NULL,
    device_area_tag VARCHAR(255) NULL,
    device_building_tag VARCHAR(255) NULL,
    device_system_tag VARCHAR(255) NULL,
    device_floor_tag VARCHAR(255) NULL,
    device_name_tag VARCHAR(255) NULL,
    device_serial_tag VARCHAR(255) NULL,
    device_last_name VARCHAR(255) NULL,
    device_system_category_layer3 VARCHAR(255) NULL,
    device_coordinate VARCHAR(255) NULL,
    device_coordinate_3d VARCHAR(255) NULL,
    room_dbid VARCHAR(255) NULL,
    forge_dbid INT NULL,
    device_ip VARCHAR(255) NULL,
    device_port VARCHAR(255) NULL,
    status TINYINT NOT NULL DEFAULT 0,
    priority INT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetDevice), DeviceManage (GetMainSub, GetDeviceList)
CREATE TABLE device_kind (
    device_building_tag VARCHAR(255) NULL,
    device_system_tag VARCHAR(255) NULL,
    device_name_tag VARCHAR(255) NULL,
    device_image VARCHAR(255) NULL,
    device_normal_text VARCHAR(255) NULL,
    device_normal_point_id VARCHAR(255) NULL,
    device_normal_point_guid VARCHAR(36) NULL,
    device_normal_point_name VARCHAR(255) NULL,
    device_normal_point_col VARCHAR(255) NULL,
    device_normal_point_value VARCHAR(255) NULL,
    device_normal_color VARCHAR(255) NULL,
    device_normal_flashing TINYINT NOT NULL DEFAULT 0,
    device_close_text VARCHAR(255) NULL,
    device_close_point_id VARCHAR(255) NULL,
    device_close_point_guid VARCHAR(36) NULL,
    device_close_point_name VARCHAR(255) NULL,
    device_close_point_col VARCHAR(255) NULL,
    device_close_point_value VARCHAR(255) NULL,
    device_close_color VARCHAR(255) NULL,
    device_close_flashing TINYINT NOT NULL DEFAULT 0,
    device_error_text VARCHAR(255) NULL,
    device_error_point_id VARCHAR(255) NULL,
    device_error_point_guid VARCHAR(36) NULL,
    device_error_point_name VARCHAR(255) NULL,
    device_error_point_col VARCHAR(255) NULL,
    device_error_point_value VARCHAR(255) NULL,
    device_error_color VARCHAR(255) NULL,
    device_error_flashing TINYINT NOT NULL DEFAULT 0,
    device_error_independent TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetDevice)
CREATE TABLE device_master (
    device_building_tag VARCHAR(255) NULL,
    device_name_tag VARCHAR(255) NULL,
    device_master_number VARCHAR(255) NULL,
    device_master_full_name VARCHAR(255) NULL,
    device_master_icon VARCHAR(255) NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetDevice), DeviceManage (GetDeviceItem), History (GetDevPoi, LookRealTime, GetHistoryRawData)
-- (no building_guid/main_system_guid/device_number/device_name/priority: History joins di.* with those device columns in one derived table)
CREATE TABLE device_item (
    id INT AUTO_INCREMENT PRIMARY KEY,
    device_system_tag VARCHAR(255) NULL,
    device_name_tag VARCHAR(255) NULL,
    sub_system_guid VARCHAR(36) NULL,
    full_name VARCHAR(255) NULL,
    points VARCHAR(255) NULL,
    unit VARCHAR(255) NULL,
    parent_path VARCHAR(255) NULL,
    is_show TINYINT NOT NULL DEFAULT 0,
    is_show_riserDiagram TINYINT NULL DEFAULT 0,
    is_controll TINYINT NOT NULL DEFAULT 0,
    is_bool TINYINT NOT NULL DEFAULT 0,
    is_link TINYINT NOT NULL DEFAULT 0,
    is_show_history TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Build (GetDevice), DeviceManage (Getalarm), EmergencyDevice (device_system_value = variable 'disaster' value)
CREATE TABLE device_disaster (
    device_guid VARCHAR(36) NULL,
    device_system_value INT NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- Build (GetDevice), DeviceManage (GetDeviceList, GetOpeDevice, GetDevNodeForCor)
CREATE TABLE device_node (
    device_node_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    device_guid VARCHAR(36) NULL,
    full_name VARCHAR(255) NULL,
    device_node_coordinate VARCHAR(255) NULL,
    device_node_coordinate_3d VARCHAR(255) NULL,
    forge_dbid INT NULL,
    priority INT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- EmergencyDevice (GetDeviceGroup; pre-computed device counts)
CREATE TABLE device_group (
    device_disaster INT NOT NULL DEFAULT 0,
    device_building_guid VARCHAR(36) NULL,
    device_floor_guid VARCHAR(36) NULL,
    device_system_category_layer2 VARCHAR(255) NULL,
    device_system_category_layer3 VARCHAR(255) NULL,
    device_amount INT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- ===================================================================
-- Weather
-- ===================================================================

-- Build (GetWeateher)
CREATE TABLE api_weateher (
    weather_type VARCHAR(255) NULL,
    get_value VARCHAR(255) NULL,
    start_time DATETIME NULL,
    end_time DATETIME NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- Build (GetWeateher); no created_at, or the unqualified ORDER BY created_at there would be ambiguous
CREATE TABLE weather_description (
    WeatherKey VARCHAR(255) NULL,
    WeatherValue VARCHAR(255) NULL
);

-- ===================================================================
-- Operation (vendors, work orders), drawings
-- ===================================================================

-- Operation (vendors)
CREATE TABLE operation_firm (
    id INT AUTO_INCREMENT PRIMARY KEY,
    device_system_category_layer2 VARCHAR(255) NULL,
    device_system_category_layer3 VARCHAR(255) NULL,
    name VARCHAR(255) NULL,
    contact_person VARCHAR(255) NULL,
    phone VARCHAR(255) NULL,
    email VARCHAR(255) NULL,
    tax_id_number VARCHAR(255) NULL,
    remark TEXT NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Operation (work orders), DeviceManage (GetOpeDevice), Alert (formId by alarm uuid in error_code)
CREATE TABLE operation_record (
    id INT AUTO_INCREMENT PRIMARY KEY,
    formId VARCHAR(255) NULL,
    location VARCHAR(255) NULL,
    location_code VARCHAR(255) NULL,
    device_system_category_layer2 VARCHAR(255) NULL,
    device_system_category_layer3 VARCHAR(255) NULL,
    work_type TINYINT UNSIGNED NOT NULL DEFAULT 0,
    error_code VARCHAR(255) NULL,
    fix_do VARCHAR(255) NULL,
    fix_do_code VARCHAR(255) NULL,
    fix_firm INT NULL,
    status TINYINT UNSIGNED NOT NULL DEFAULT 0,
    work_person_id VARCHAR(36) NULL,
    start_time DATETIME NULL,
    end_time DATETIME NULL,
    work_time DATETIME NULL,
    finish_time DATETIME NULL,
    notice TEXT NULL,
    description TEXT NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- Operation (work order photos; no file column: IFormFile property of the model)
CREATE TABLE operation_record_file (
    id INT AUTO_INCREMENT PRIMARY KEY,
    record_id INT NULL,
    ori_file_name VARCHAR(255) NULL,
    save_file_name VARCHAR(255) NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- GraphManage (drawings; layer_id = variable.id of a 'graph_manage_layer' row)
-- (no sub_system_tag/oriFile/donFile columns: int/IFormFile properties of the models)
CREATE TABLE graph_manage (
    id INT AUTO_INCREMENT PRIMARY KEY,
    code VARCHAR(255) NULL,
    layer_id INT NULL,
    name VARCHAR(255) NULL,
    oriOrgName VARCHAR(255) NULL,
    oriSavName VARCHAR(255) NULL,
    oriSize BIGINT NULL,
    donOrgName VARCHAR(255) NULL,
    donSavName VARCHAR(255) NULL,
    donSize BIGINT NULL,
    priority INT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- ===================================================================
-- History, live data
-- ===================================================================

-- History (saved device sets)
CREATE TABLE realtime_combination (
    combination_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    building_guid VARCHAR(36) NULL,
    userinfo_guid VARCHAR(36) NULL,
    full_name VARCHAR(255) NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- History (saved device sets, details)
CREATE TABLE realtime_combination_detail (
    combination_guid VARCHAR(36) NULL,
    device_guid VARCHAR(36) NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- OntimeDeviceRawData (live point values)
CREATE TABLE ontime_device_rawdata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    building_guid VARCHAR(36) NULL,
    main_system_guid VARCHAR(36) NULL,
    sub_system_guid VARCHAR(36) NULL,
    device_number VARCHAR(255) NULL,
    name VARCHAR(255) NULL,
    value VARCHAR(255) NULL,
    is_bool TINYINT NOT NULL DEFAULT 0,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME NULL
);

-- OntimeAlarmDeviceRawData (devices currently in alarm; source_state 'offnormal')
CREATE TABLE ontime_alarm_device_rawdata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    building_guid VARCHAR(36) NULL,
    main_system_guid VARCHAR(36) NULL,
    sub_system_guid VARCHAR(36) NULL,
    floor_guid VARCHAR(36) NULL,
    device_number VARCHAR(255) NULL,
    source_state VARCHAR(255) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME NULL
);

-- ===================================================================
-- Emergency, rescue devices, lighting
-- ===================================================================

-- EmergencyDevice (opens events), EmergencyRecord (lists them)
CREATE TABLE emergency_event (
    emergency_event_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    disaster INT NULL,
    building_guid VARCHAR(36) NULL,
    device_guid VARCHAR(36) NULL,
    type TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- EmergencyDevice (response steps; big_setting = variable.id of a 'DisasterSetting' row)
CREATE TABLE emergency_setting (
    emergency_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    big_setting INT NULL,
    priority INT NOT NULL DEFAULT 0,
    full_name VARCHAR(255) NULL,
    set_doing TEXT NULL,
    url_text VARCHAR(255) NULL,
    url_link VARCHAR(500) NULL,
    not_answer TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- EmergencyDevice (checklist items of an event), EmergencyRecord
CREATE TABLE emergency_item (
    emergency_item_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    event_guid VARCHAR(36) NULL,
    big_setting VARCHAR(255) NULL,
    step_setting VARCHAR(255) NULL,
    finished TINYINT NOT NULL DEFAULT 0,
    reason TEXT NULL,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- EmergencyDevice, EmergencyContact (contacts; grouping = variable.id of a 'grouping' row, department = a 'department' value)
CREATE TABLE emergency_member (
    emergency_member_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    `grouping` INT NULL,
    full_name VARCHAR(255) NULL,
    department INT NULL,
    phone VARCHAR(255) NULL,
    lineid VARCHAR(255) NULL,
    email VARCHAR(255) NULL,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- RescueDevice (extinguishers kind 0, AEDs otherwise)
CREATE TABLE rescue_device (
    rescue_device_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    rescue_device_id VARCHAR(255) NULL,
    building_guid VARCHAR(36) NULL,
    floor_guid VARCHAR(36) NULL,
    floor_name VARCHAR(255) NULL,
    location VARCHAR(255) NULL,
    rescue_device_kind TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- LightSchedule (start/end times are text: the model's properties are strings)
CREATE TABLE light_schedule (
    light_schedule_guid VARCHAR(36) NOT NULL PRIMARY KEY,
    full_name VARCHAR(255) NULL,
    week VARCHAR(255) NULL,
    cycle TINYINT NOT NULL DEFAULT 0,
    floor_guid VARCHAR(36) NULL,
    start_time VARCHAR(255) NULL,
    end_time VARCHAR(255) NULL,
    status TINYINT NOT NULL DEFAULT 0,
    deleted TINYINT NOT NULL DEFAULT 0,
    created_by VARCHAR(36) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_by VARCHAR(36) NULL,
    updated_at DATETIME NULL
);

-- LightSchedule (devices of a schedule)
CREATE TABLE schedule_device (
    light_schedule_guid VARCHAR(36) NULL,
    device_guid VARCHAR(36) NULL
);

-- ===================================================================
-- Niagara station alarm tables (written by the station's alarm service)
-- ===================================================================

-- AlarmRecord, DeviceManage (MenuAlarm, Getalarm), v_alarm (Dashboard AlarmCard)
-- timestamp/normalTime are epoch milliseconds (normalTime 0 = not yet back to normal).
CREATE TABLE alarmorion_orionalarmrecord (
    id INT AUTO_INCREMENT PRIMARY KEY,
    timestamp BIGINT NULL,
    uuid VARCHAR(255) NULL,
    sourceState TINYINT NOT NULL DEFAULT 0,
    alarmClass INT NULL,
    priority INT NOT NULL DEFAULT 0,
    normalTime BIGINT NOT NULL DEFAULT 0,
    userAccount VARCHAR(255) NULL,
    errmsg TEXT NULL
);

-- AlarmRecord, v_alarm (ORD path of the alarm source)
CREATE TABLE alarmorion_orionalarmsource (
    id INT AUTO_INCREMENT PRIMARY KEY,
    source TEXT NULL
);

-- AlarmRecord, v_alarm (record -> source; no `source` column: read with sourceorder.*)
CREATE TABLE alarmorion_orionalarmsourceorder (
    alarm INT NULL,
    alarmSource INT NULL,
    sourceOrder INT NOT NULL DEFAULT 0
);

-- AlarmRecord, v_alarm (facet names, e.g. 'msgText')
CREATE TABLE alarmorion_orionalarmfacetname (
    id INT AUTO_INCREMENT PRIMARY KEY,
    facetName VARCHAR(255) NULL
);

-- AlarmRecord, DeviceManage (MenuAlarm, Getalarm), v_alarm (values like 's:$u8a2d$u5099')
CREATE TABLE alarmorion_orionalarmfacetvalue (
    alarm INT NULL,
    facetName INT NULL,
    value TEXT NULL
);

-- AlarmRecord, v_alarm (alarm class names)
CREATE TABLE alarmorion_orionalarmclass (
    id INT AUTO_INCREMENT PRIMARY KEY,
    alarmClass VARCHAR(255) NULL
);

-- ===================================================================
-- unicode_decode(txt): decodes the station's escaped text.
-- 's:$u6e2c$u8a66' -> '測試'. The leading 's:' (the station's string type prefix) is dropped,
-- since DeviceManage.MenuAlarm uses the result directly as a device tag.
-- '$uXXXX' -> the UCS-2 character XXXX; '$XX' -> the character XX (Niagara's slot escape,
-- e.g. '$31' -> '1'); any other character is kept as is. NULL -> NULL.
-- ===================================================================
DELIMITER $$
CREATE FUNCTION unicode_decode(txt TEXT CHARSET utf8mb4) RETURNS TEXT CHARSET utf8mb4 COLLATE utf8mb4_unicode_ci
    DETERMINISTIC
    NO SQL
    SQL SECURITY INVOKER
BEGIN
    DECLARE result TEXT CHARSET utf8mb4 COLLATE utf8mb4_unicode_ci DEFAULT '';
    DECLARE i INT DEFAULT 1;
    DECLARE n INT;
    DECLARE c VARCHAR(1) CHARSET utf8mb4 COLLATE utf8mb4_unicode_ci;
    IF txt IS NULL THEN
        RETURN NULL;
    END IF;
    IF LEFT(txt, 2) = 's:' THEN
        SET txt = SUBSTRING(txt, 3);
    END IF;
    SET n = CHAR_LENGTH(txt);
    WHILE i <= n DO
        SET c = SUBSTRING(txt, i, 1);
        IF c = '$' AND SUBSTRING(txt, i + 1, 1) = 'u' AND SUBSTRING(txt, i + 2, 4) REGEXP '^[0-9A-Fa-f]{4}$' THEN
            SET result = CONCAT(result, CONVERT(CHAR(CONV(SUBSTRING(txt, i + 2, 4), 16, 10) USING ucs2) USING utf8mb4) COLLATE utf8mb4_unicode_ci);
            SET i = i + 6;
        ELSEIF c = '$' AND SUBSTRING(txt, i + 1, 2) REGEXP '^[0-9A-Fa-f]{2}$' THEN
            SET result = CONCAT(result, CONVERT(CHAR(CONV(SUBSTRING(txt, i + 1, 2), 16, 10) USING ucs2) USING utf8mb4) COLLATE utf8mb4_unicode_ci);
            SET i = i + 3;
        ELSE
            SET result = CONCAT(result, c);
            SET i = i + 1;
        END IF;
    END WHILE;
    RETURN result;
END$$
DELIMITER ;

-- ===================================================================
-- v_alarm: one row per station alarm record (Dashboard AlarmCard reads `where isOpen = 1`).
--   timestamp      record.timestamp (epoch ms) as DATETIME in the session time zone
--   alarmClass_txt alarm class name
--   device_name    device.full_name of the device in the source path (element n-3 after the last '|',
--                  '$3' removed, as AlarmRecord does); failing that, of the device tag in facet 9
--                  (the decoded value without its last '_' part, as MenuAlarm does)
--   errMsg         decoded 'msgText' facet, else record.errmsg
--   isOpen         1 while unacknowledged (sourceState = 1, AlarmRecord's reading) or not yet
--                  back to normal (normalTime = 0); 0 otherwise
-- ===================================================================
CREATE SQL SECURITY INVOKER VIEW v_alarm AS
SELECT
    FROM_UNIXTIME(r.timestamp DIV 1000) AS timestamp,
    r.id AS id,
    r.priority AS priority,
    c.alarmClass AS alarmClass_txt,
    COALESCE(
        (SELECT d.full_name
           FROM alarmorion_orionalarmsourceorder so
           JOIN alarmorion_orionalarmsource s ON s.id = so.alarmSource
           JOIN device d ON d.deleted = 0
                        AND d.device_number = REPLACE(SUBSTRING_INDEX(SUBSTRING_INDEX(SUBSTRING_INDEX(s.source, '|', -1), '/', -3), '/', 1), '$3', '')
          WHERE so.alarm = r.id
          ORDER BY so.sourceOrder
          LIMIT 1),
        (SELECT d.full_name
           FROM alarmorion_orionalarmfacetvalue fv
           JOIN device d ON d.deleted = 0
                        AND d.device_number = SUBSTRING(unicode_decode(fv.value), 1,
                                CHAR_LENGTH(unicode_decode(fv.value)) - CHAR_LENGTH(SUBSTRING_INDEX(unicode_decode(fv.value), '_', -1)) - 1)
          WHERE fv.alarm = r.id AND fv.facetName = 9
          LIMIT 1)
    ) AS device_name,
    COALESCE(
        (SELECT unicode_decode(fv.value)
           FROM alarmorion_orionalarmfacetvalue fv
           JOIN alarmorion_orionalarmfacetname fn ON fn.id = fv.facetName AND fn.facetName = 'msgText'
          WHERE fv.alarm = r.id
          LIMIT 1),
        r.errmsg
    ) AS errMsg,
    r.uuid AS uuid,
    CASE WHEN r.sourceState = 1 OR IFNULL(r.normalTime, 0) = 0 THEN 1 ELSE 0 END AS isOpen
FROM alarmorion_orionalarmrecord r
LEFT JOIN alarmorion_orionalarmclass c ON c.id = r.alarmClass;

-- ===================================================================
-- Seed (minimal; tests write their own data)
-- ===================================================================

-- Layer-0 (top manager) role for the sign-in account; default role SyncUser gives new users.
INSERT INTO role (role_guid, full_name, layer, deleted) VALUES
    ('0F6E4C1A-2B3D-4E5F-8A9B-0C1D2E3F4A5B', '系統管理員', 0, 0),
    ('F127F501-A7BB-4C46-AB82-0809C1C8D2C1', '一般使用者', 1, 0);

-- Sign-in account admin / admin123 (password = Base64 HMAC-SHA256 hash used by LoginController).
INSERT INTO userinfo (userinfo_guid, account, password, full_name, email, role_guid, status, deleted) VALUES
    ('6C1B0F2E-9D4A-4B3C-8E7F-1A2B3C4D5E6F', 'admin', 'xPR0baJHm8c6bgcY3mlWpyw80r9hbPWej8IDQhJtKMg=',
     '系統管理員', 'admin@example.com', '0F6E4C1A-2B3D-4E5F-8A9B-0C1D2E3F4A5B', 1, 0);

-- Login.GetLogo, DeviceManage.SaveChangeName / User.SaveUser (website_url), Utility.isShowMaiSys.
INSERT INTO variable (system_type, system_key, system_value, system_parent_id, system_priority, deleted) VALUES
    ('logo', 'logo', 'logo.png', NULL, 0, 0),
    ('website_config', 'website_url', 'http://127.0.0.1:5100/', NULL, 0, 0),
    ('show_main_system', 'show_main_system', 'true', NULL, 0, 0),
    ('obixConfig', 'ApiBase', 'http://127.0.0.1:5100/', NULL, 0, 0),
    ('obixConfig', 'UserName', 'obix', NULL, 0, 0),
    ('obixConfig', 'Password', 'obix-password', NULL, 0, 0);
