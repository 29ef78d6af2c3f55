/*
 * Brings a MySQL schema up to what the program maps and records which program version last ran
 * against it. UpdateDB is the only entry point, and its steps run in a fixed order. First it
 * passes the whole table script to Database.ExecuteNonQuery. Then it reads the ConfigData rows to
 * find the version row, runs the seed script when that row is missing, and writes the version text
 * when the row is new or its text differs. Last it evicts two TimedCache entries so later reads
 * see the rows as they now stand. The database and that cache are the only state it touches; the
 * class itself keeps none between calls.
 */
using Express_Core.Models;
using RedefineImpossible;
using System;
using System.Linq;

namespace Express_Core.DataAccess
{
    /// <summary>
    /// Creates the tables the program maps and fills the seed rows. Safe to run on every start:
    /// tables are created only when missing (an existing table is never altered), seed rows are
    /// inserted only while the DatabaseVersion setting is absent, and that setting then records
    /// the program's version.
    /// </summary>
    public static class DataBaseBuilder
    {
        /// <summary>
        /// This is the KeyName of the ConfigData row that marks a seeded database. SeedSql does not
        /// insert this key, so only UpdateDB creates the row. Renaming the constant would make
        /// every existing database look unseeded on its next start. The seed script would then run
        /// again, which changes nothing already present because of INSERT IGNORE, and a second
        /// version row would be written under the new key.
        /// </summary>
        private const string VersionKey = "DatabaseVersion";

        /// <summary>
        /// recover is accepted for the caller's sake; nothing is recovered either way, and a
        /// database error is thrown to the caller.
        /// </summary>
        public static void UpdateDB(Version appVersion, bool recover)
        {
            // The tables are created first because the lookup that follows reads the ConfigData
            // table, which does not exist yet on an empty schema. The whole script goes through in
            // one call, so ExecuteNonQuery has to accept several semicolon-separated statements.
            // If one CREATE fails, the exception leaves UpdateDB before any seed or version write.
            Database.ExecuteNonQuery(TablesSql);

            // LoadAll brings back every ConfigData row, and the match is made in memory. The C# ==
            // on KeyName is an exact, case-sensitive comparison. FirstOrDefault returns null when
            // no row has the key, and an empty table also gives null.
            ConfigData version = ConfigData.LoadAll().FirstOrDefault(cd => cd.KeyName == VersionKey);
            // A null here means this database has never finished a run of UpdateDB, or its version
            // row was deleted. Either way the seed script runs. Running it on a database that
            // already holds some seed rows is harmless, because each of its INSERT IGNORE
            // statements skips rows whose primary or unique key already exists.
            if (version == null)
            {
                // The seed runs before the version row is saved. If seeding throws, no version row
                // is written, so the next start finds the key still missing and tries the seed
                // again.
                Database.ExecuteNonQuery(SeedSql);
                // The new object stands for a row that is not yet stored. Its ConfigDataID is
                // expected to be long.MinValue, which the condition below treats as not yet saved.
                // That is what forces a save even when the value would otherwise match.
                version = new ConfigData();
                version.KeyName = VersionKey;
            }

            string versionText = appVersion.ToString();
            // A save happens in two cases: the row has just been created, or the stored text
            // differs from the running version. Take a restart with the same build, with stored
            // "1.4.2" and current "1.4.2". The ID is set and the texts are equal, so nothing is
            // written. An upgrade to "1.5.0" fails the equality test, and the row is updated.
            if (version.ConfigDataID == long.MinValue || version.Value != versionText)
            {
                // Only the Value changes on an existing row. Its KeyName and ConfigDataID stay as
                // loaded, so the save updates that row rather than adding a second row with the
                // same key.
                version.Value = versionText;
                // Save persists the row. For a newly created object this is its first write.
                // Because the ConfigData table has a unique key on KeyName, a second row with the
                // same key cannot be stored.
                version.Save();
            }

            // Settings cached before this run may not match the table.
            TimedCache.RemoveObject(ConfigData.CacheKey);
            // Unlike ConfigData.CacheKey above, this key is a literal. It has to be kept equal by
            // hand to the key the cached entry is stored under, or the eviction silently does
            // nothing. Both evictions come after every write, so no read can refill the cache from
            // the table before the writes are done.
            TimedCache.RemoveObject("CachedConfig_DataList");
        }

        /// <summary>
        /// Every table is InnoDB with utf8mb4_unicode_ci, so text comparisons and unique keys such
        /// as ConfigData.KeyName and User.Email ignore case. Backtick quoting lets names that are
        /// SQL keywords, such as Key, Value and Class, be used as they stand. Sensor, Gateway and
        /// RuleActionResult have BIGINT keys without AUTO_INCREMENT, and DataMessage is keyed by a
        /// CHAR(36) GUID, so their callers must supply the key. Every other table generates its own
        /// ID. Relations between tables are expressed only as indexed ID columns; no foreign keys
        /// are declared. Because of IF NOT EXISTS, a column added to a CREATE here appears only in
        /// databases created after the change.
        /// </summary>
        private const string TablesSql = """
            CREATE TABLE IF NOT EXISTS `ConfigData` (
              `ConfigDataID` BIGINT NOT NULL AUTO_INCREMENT, `KeyName` VARCHAR(255) NOT NULL, `Value` TEXT NULL,
              PRIMARY KEY (`ConfigDataID`), UNIQUE KEY `UX_ConfigData_KeyName` (`KeyName`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `BACnetConfig` (
              `BACnetConfigID` BIGINT NOT NULL AUTO_INCREMENT, `Key` VARCHAR(255) NULL, `Name` VARCHAR(255) NULL,
              `Value` VARCHAR(255) NULL, PRIMARY KEY (`BACnetConfigID`), UNIQUE KEY `UX_BACnetConfig_Key` (`Key`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `User` (
              `UserID` BIGINT NOT NULL AUTO_INCREMENT, `Email` VARCHAR(255) NOT NULL,
              `Password` VARCHAR(255) NOT NULL DEFAULT '', `IsAdmin` TINYINT(1) NOT NULL DEFAULT 0, `Salt` VARBINARY(25) NULL,
              `SaltedPassword` VARBINARY(255) NULL, `WorkFactor` INT NOT NULL DEFAULT 0, PRIMARY KEY (`UserID`),
              UNIQUE KEY `UX_User_Email` (`Email`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `SecurityQuestion` (
              `SecurityQuestionID` BIGINT NOT NULL AUTO_INCREMENT, `Question` VARCHAR(2000) NOT NULL,
              PRIMARY KEY (`SecurityQuestionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `SecurityAnswer` (
              `SecurityAnswerID` BIGINT NOT NULL AUTO_INCREMENT, `UserID` BIGINT NOT NULL, `SecurityQuestionID` BIGINT NOT NULL,
              `Salt` VARBINARY(25) NOT NULL, `Answer` VARBINARY(255) NOT NULL, `WorkFactor` INT NOT NULL DEFAULT 0,
              PRIMARY KEY (`SecurityAnswerID`), KEY `IX_SecurityAnswer_UserID` (`UserID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `Sensor` (
              `SensorID` BIGINT NOT NULL, `ApplicationID` BIGINT NOT NULL, `CreateDate` DATETIME NULL,
              `SensorName` VARCHAR(255) NOT NULL, `ReportInterval` DOUBLE NULL, `ActiveStateInterval` DOUBLE NULL,
              `MinimumCommunicationFrequency` INT NULL, `LastCommunicationDate` DATETIME NULL,
              `LastDataMessageGUID` CHAR(36) NULL, `SensorPrint` VARBINARY(255) NULL,
              `PendingActionControlCommand` TINYINT(1) NOT NULL DEFAULT 0, `IsActive` TINYINT(1) NOT NULL DEFAULT 1,
              `SensorTypeID` BIGINT NULL, `IsDirty` TINYINT(1) NOT NULL DEFAULT 0,
              `IsDirtyGeneral2` TINYINT(1) NOT NULL DEFAULT 0, `IsDirtyGeneral3` TINYINT(1) NOT NULL DEFAULT 0,
              `ChannelMask` BIGINT NULL, `StandardMessageDelay` INT NULL, `TransmitIntervalLink` INT NULL,
              `TransmitIntervalTest` INT NULL, `TestTransmitCount` INT NULL, `MaximumNetworkHops` INT NULL,
              `RetryCount` INT NULL, `Recovery` INT NULL, `TimeOfDayActive` VARBINARY(255) NULL,
              `ListenBeforeTalkValue` INT NOT NULL DEFAULT 255, `LinkAcceptance` INT NULL DEFAULT -50,
              `CrystalStartTime` INT NULL DEFAULT 3, `DMExchangeDelayMultiple` INT NULL DEFAULT 1,
              `SHID1` BIGINT NULL DEFAULT 4294967295, `SHID2` BIGINT NULL DEFAULT 4294967295,
              `CryptRequired` INT NULL DEFAULT 0, `Pingtime` INT NULL DEFAULT 72, `BSNUrgentDelay` INT NULL DEFAULT 20,
              `UrgentRetries` INT NULL DEFAULT 2, `TransmitPower` INT NULL, `TransmitPowerOptions` INT NULL,
              `ReceiveSensitivity` INT NULL DEFAULT 0, `ReadGeneralConfig1` TINYINT(1) NOT NULL DEFAULT 0,
              `ReadGeneralConfig2` TINYINT(1) NOT NULL DEFAULT 0, `ReadGeneralConfig3` TINYINT(1) NOT NULL DEFAULT 0,
              `TimeOffset` INT NOT NULL DEFAULT 0, `TimeOfDayControl` INT NOT NULL DEFAULT 0,
              `IsDirtyProfile` TINYINT(1) NOT NULL DEFAULT 0, `IsDirtyProfile2` TINYINT(1) NOT NULL DEFAULT 0,
              `ReadProfileConfig1` TINYINT(1) NOT NULL DEFAULT 0, `ReadProfileConfig2` TINYINT(1) NOT NULL DEFAULT 0,
              `MeasurementsPerTransmission` INT NULL, `Hysteresis` BIGINT NULL, `MinimumThreshold` BIGINT NULL,
              `MaximumThreshold` BIGINT NULL, `Calibration1` BIGINT NULL, `Calibration2` BIGINT NULL,
              `Calibration3` BIGINT NULL, `Calibration4` BIGINT NULL, `EventDetectionType` INT NULL,
              `EventDetectionPeriod` INT NULL, `EventDetectionCount` INT NULL, `RearmTime` INT NULL, `BiStable` INT NULL,
              `FirmwareVersion` VARCHAR(255) NULL, `RadioBand` VARCHAR(255) NULL, `PowerSourceID` BIGINT NULL,
              `IsSleeping` TINYINT(1) NOT NULL DEFAULT 0, `ExternalID` VARCHAR(255) NULL, `eWitType` INT NULL DEFAULT 1,
              `ForceToBootloader` TINYINT(1) NOT NULL DEFAULT 0, `DataLog` TINYINT(1) NULL DEFAULT 0,
              `TagString` VARCHAR(2000) NULL, `IsDeleted` TINYINT(1) NOT NULL DEFAULT 0,
              `IsNewToNetwork` TINYINT(1) NOT NULL DEFAULT 0, `CalibrationCertification` VARCHAR(255) NULL,
              `CalibrationCertificationValidUntil` DATETIME NULL, `CalibrationFacilityID` BIGINT NULL, `ParentID` BIGINT NULL,
              `resumeNotificationDate` DATETIME NULL, `SensorFirmwareID` BIGINT NULL,
              `SendFirmwareUpdate` TINYINT(1) NOT NULL DEFAULT 0, `FirmwareUpdateInProgress` TINYINT(1) NOT NULL DEFAULT 0,
              `GenerationType` VARCHAR(255) NULL, `SensorDisplayID` BIGINT NULL, PRIMARY KEY (`SensorID`),
              KEY `IX_Sensor_ApplicationID` (`ApplicationID`), KEY `IX_Sensor_SensorDisplayID` (`SensorDisplayID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `Gateway` (
              `GatewayID` BIGINT NOT NULL, `GatewayTypeID` BIGINT NULL, `CreateDate` DATETIME NULL,
              `Name` VARCHAR(255) NOT NULL, `Housing` VARCHAR(255) NULL, `RadioBand` VARCHAR(255) NULL,
              `APNFirmwareVersion` VARCHAR(255) NULL, `GatewayFirmwareVersion` VARCHAR(255) NULL, `ReportInterval` DOUBLE NULL,
              `PollInterval` DOUBLE NULL, `ServerHostAddress` VARCHAR(255) NULL, `Port` INT NULL, `ChannelMask` BIGINT NULL,
              `GatewayIP` VARCHAR(255) NULL, `GatewaySubnet` VARCHAR(255) NULL, `DefaultRouterIP` VARCHAR(255) NULL,
              `GatewayDNS` VARCHAR(255) NULL, `SecondaryDNS` VARCHAR(64) NULL, `AutoConfigTime` INT NULL,
              `IsDirty` TINYINT(1) NOT NULL DEFAULT 0, `SendResetNetworkRequest` TINYINT(1) NOT NULL DEFAULT 0,
              `ObserveAware` TINYINT(1) NOT NULL DEFAULT 0, `NetworkListInterval` DOUBLE NULL,
              `ForceToBootloader` TINYINT(1) NOT NULL DEFAULT 0, `SendSensorInterpretor` TINYINT(1) NOT NULL DEFAULT 0,
              `SensorInterpretorVersion` VARCHAR(64) NULL, `RetreiveNetworkInfo` TINYINT(1) NOT NULL DEFAULT 0,
              `CellAPNName` VARCHAR(64) NULL, `Username` VARCHAR(64) NULL, `Password` VARCHAR(64) NULL,
              `LastCommunicationDate` DATETIME NULL, `MacAddress` VARCHAR(255) NULL, `SensorID` BIGINT NULL,
              `CurrentPower` INT NULL, `ErrorHeartbeat` DOUBLE NULL, `WiFiNetworkCount` INT NULL, `TransmitPower` INT NULL,
              `LedActiveTime` INT NULL, `LastKnownChannel` INT NULL, `LastKnownNetworkID` INT NULL,
              `LastKnownDeviceCount` INT NULL, `LastInboundIPAddress` VARCHAR(255) NULL, `CurrentSignalStrength` INT NULL,
              `IsDeleted` TINYINT(1) NOT NULL DEFAULT 0, `IgnoreData` TINYINT(1) NOT NULL DEFAULT 0,
              `LastSequence` INT NULL DEFAULT 0, `CellNetworkType` INT NULL, `MobileIPAvaliable` TINYINT(1) NOT NULL DEFAULT 0,
              `CurrentEncryptionKey` VARBINARY(16) NULL, `CurrentEncryptionIVCounter` VARBINARY(16) NULL,
              `ExternalID` VARCHAR(255) NULL, `SingleQueueExpiration` DOUBLE NULL,
              `ServerInterfaceActive` TINYINT(1) NOT NULL DEFAULT 1, `RealTimeInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0,
              `RealTimeInterfaceTimeout` DOUBLE NULL, `RealTimeInterfacePort` INT NULL,
              `ModbusInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0, `ModbusInterfaceTimeout` DOUBLE NULL,
              `ModbusInterfacePort` INT NULL, `SNMPInterface1Active` TINYINT(1) NOT NULL DEFAULT 0,
              `SNMPTrap1Active` TINYINT(1) NOT NULL DEFAULT 0, `SNMPInterface2Active` TINYINT(1) NOT NULL DEFAULT 0,
              `SNMPTrap2Active` TINYINT(1) NOT NULL DEFAULT 0, `SNMPInterface3Active` TINYINT(1) NOT NULL DEFAULT 0,
              `SNMPTrap3Active` TINYINT(1) NOT NULL DEFAULT 0, `SNMPInterface4Active` TINYINT(1) NOT NULL DEFAULT 0,
              `SNMPTrap4Active` TINYINT(1) NOT NULL DEFAULT 0, `SNMPInterfaceAddress1` VARCHAR(255) NULL,
              `SNMPInterfaceAddress2` VARCHAR(255) NULL, `SNMPInterfaceAddress3` VARCHAR(255) NULL,
              `SNMPInterfaceAddress4` VARCHAR(255) NULL, `SNMPInterfacePort1` INT NULL, `SNMPInterfacePort2` INT NULL,
              `SNMPInterfacePort3` INT NULL, `SNMPInterfacePort4` INT NULL, `SNMPTrapPort1` INT NULL, `SNMPTrapPort2` INT NULL,
              `SNMPTrapPort3` INT NULL, `SNMPTrapPort4` INT NULL, `SNMPCommunityString` VARCHAR(255) NULL,
              `RequestConfigPage` TINYINT(1) NOT NULL DEFAULT 0, `GPSReportInterval` DOUBLE NULL, `PowerSourceID` BIGINT NULL,
              `SensorhoodConfigDirty` TINYINT(1) NOT NULL DEFAULT 0, `SensorhoodID` BIGINT NULL,
              `SensorhoodTransmitions` INT NULL, `isEnterpriseHost` TINYINT(1) NOT NULL DEFAULT 0,
              `UrgentTraffic` TINYINT(1) NOT NULL DEFAULT 0, `DecryptFailureDate` DATETIME NULL,
              `SendWatchDogTest` TINYINT(1) NOT NULL DEFAULT 0, `resumeNotificationDate` DATETIME NULL,
              `IsUnlocked` TINYINT(1) NULL DEFAULT 0, `SecurityKey` VARBINARY(255) NULL, `RadioFirmwareUpdateID` BIGINT NULL,
              `UpdateRadioFirmware` TINYINT(1) NOT NULL DEFAULT 0,
              `RadioFirmwareUpdateInProgress` TINYINT(1) NOT NULL DEFAULT 0, `GenerationType` VARCHAR(255) NULL,
              `StartDate` DATETIME NULL, `Make` VARCHAR(255) NULL, `Model` VARCHAR(255) NULL, `SerialNumber` VARCHAR(255) NULL,
              `Location` VARCHAR(255) NULL, `Description` VARCHAR(255) NULL, `Note` VARCHAR(2000) NULL,
              `SystemOptions` INT NULL, `MQTTPort` INT NULL, `MQTTBrokerAddress` VARCHAR(255) NULL,
              `MQTTUser` VARCHAR(255) NULL, `MQTTPassword` VARCHAR(255) NULL, `MQTTClientID` VARCHAR(255) NULL,
              `MQTTClientTopic` VARCHAR(255) NULL, `MQTTPublicationInterval` INT NULL, `MQTTKeepAlive` INT NULL,
              `MQTTAckTimeout` INT NULL, `MQTTQueueFlushLimit` INT NULL, `MQTTBehaviorFlags` INT NULL,
              `MQTTInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0, `NTPInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0,
              `NTPServerIP` VARCHAR(255) NULL, `NTPMinSampleRate` DOUBLE NULL,
              `HTTPInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0, `HTTPServiceTimeout` DOUBLE NULL,
              `BacnetInterfaceActive` TINYINT(1) NOT NULL DEFAULT 0,
              `DisableNetworkOnServerError` TINYINT(1) NOT NULL DEFAULT 0, `ResetInterval` INT NULL, `SKU` VARCHAR(75) NULL,
              `hasActionControlCommand` TINYINT(1) NOT NULL DEFAULT 0, `AutoConfigActionCommandTime` INT NULL DEFAULT 5,
              `SendUnlockRequest` TINYINT(1) NOT NULL DEFAULT 0, PRIMARY KEY (`GatewayID`),
              KEY `IX_Gateway_SensorID` (`SensorID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `DataMessage` (
              `DataMessageGUID` CHAR(36) NOT NULL, `SensorID` BIGINT NOT NULL, `MessageDate` DATETIME NOT NULL,
              `State` INT NULL, `InsertDate` DATETIME NULL, `SignalStrength` INT NULL, `LinkQuality` INT NULL,
              `ApplicationID` BIGINT NULL, `Battery` INT NULL, `Data` VARCHAR(2000) NULL, `SensorDisplayID` BIGINT NOT NULL,
              `CalculatedData` VARCHAR(2000) NULL, `IsAuthenticated` TINYINT(1) NULL DEFAULT 0, `Voltage` DOUBLE NULL,
              `MeetsNotificationRequirement` TINYINT(1) NOT NULL DEFAULT 0, `GatewayID` BIGINT NULL,
              `HasNote` TINYINT(1) NOT NULL DEFAULT 0, PRIMARY KEY (`DataMessageGUID`),
              KEY `IX_DataMessage_Sensor_Date` (`SensorID`, `MessageDate`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `PendingCommand` (
              `PendingCommandID` BIGINT NOT NULL AUTO_INCREMENT, `SensorID` BIGINT NOT NULL,
              `IsDeleted` TINYINT(1) NOT NULL DEFAULT 0, `IsUrgent` TINYINT(1) NOT NULL DEFAULT 0,
              `CommandFrame` VARBINARY(255) NOT NULL, `QueueID` BIGINT NULL, `CreateDate` DATETIME(6) NULL,
              `SerializedRecipientProperties` VARCHAR(2000) NULL, PRIMARY KEY (`PendingCommandID`),
              KEY `IX_PendingCommand_SensorID` (`SensorID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleActionResult` (
              `SensorID` BIGINT NOT NULL, `SentToDeviceID` BIGINT NULL, `Delivered` TINYINT(1) NULL DEFAULT 0,
              `Status` VARCHAR(255) NULL, `NotificationDate` DATETIME NOT NULL, `AcknowledgedDate` DATETIME NULL,
              PRIMARY KEY (`SensorID`), KEY `IX_RuleActionResult_SentToDeviceID` (`SentToDeviceID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `MessageRuleResult` (
              `MessageRuleResultID` BIGINT NOT NULL AUTO_INCREMENT, `DoTrigger` TINYINT(1) NOT NULL DEFAULT 0,
              `Message` VARCHAR(2000) NULL, `TriggerDate` DATETIME NULL, PRIMARY KEY (`MessageRuleResultID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleDefinitionType` (
              `RuleDefinitionTypeID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(225) NULL, `Description` VARCHAR(225) NULL,
              `Class` VARCHAR(225) NULL, `Dll` VARCHAR(225) NULL, PRIMARY KEY (`RuleDefinitionTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleDefinition` (
              `RuleDefinitionID` BIGINT NOT NULL AUTO_INCREMENT, `RuleDefinitionTypeID` BIGINT NOT NULL,
              `Name` VARCHAR(225) NULL, PRIMARY KEY (`RuleDefinitionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleParameterType` (
              `RuleParameterTypeID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(225) NULL,
              PRIMARY KEY (`RuleParameterTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleParameter` (
              `RuleParameterID` BIGINT NOT NULL AUTO_INCREMENT, `RuleParameterTypeID` BIGINT NOT NULL,
              `RuleDefinitionTypeID` BIGINT NOT NULL, `Name` VARCHAR(225) NULL, PRIMARY KEY (`RuleParameterID`),
              KEY `IX_RuleParameter_RuleDefinitionTypeID` (`RuleDefinitionTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleParameterValue` (
              `RuleParameterValueID` BIGINT NOT NULL AUTO_INCREMENT, `RuleParameterID` BIGINT NOT NULL,
              `RuleDefinitionID` BIGINT NOT NULL, `Value` TEXT NULL, PRIMARY KEY (`RuleParameterValueID`),
              KEY `IX_RuleParameterValue_RuleDefinitionID` (`RuleDefinitionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleDevice` (
              `RuleDeviceID` BIGINT NOT NULL AUTO_INCREMENT, `SensorID` BIGINT NOT NULL, `GatewayID` BIGINT NOT NULL,
              `RuleDefinitionID` BIGINT NOT NULL, PRIMARY KEY (`RuleDeviceID`), KEY `IX_RuleDevice_SensorID` (`SensorID`),
              KEY `IX_RuleDevice_GatewayID` (`GatewayID`), KEY `IX_RuleDevice_RuleDefinitionID` (`RuleDefinitionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleActionType` (
              `RuleActionTypeID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(225) NULL, `Description` VARCHAR(225) NULL,
              `Class` VARCHAR(225) NULL, `Dll` VARCHAR(225) NULL, PRIMARY KEY (`RuleActionTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleAction` (
              `RuleActionID` BIGINT NOT NULL AUTO_INCREMENT, `RuleActionTypeID` BIGINT NOT NULL,
              `RuleDefinitionID` BIGINT NOT NULL, `Name` VARCHAR(225) NULL, PRIMARY KEY (`RuleActionID`),
              KEY `IX_RuleAction_RuleDefinitionID` (`RuleDefinitionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleActionParameterType` (
              `RuleActionParameterTypeID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(225) NULL,
              PRIMARY KEY (`RuleActionParameterTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleActionParameter` (
              `RuleActionParameterID` BIGINT NOT NULL AUTO_INCREMENT, `RuleActionParameterTypeID` BIGINT NOT NULL,
              `RuleActionTypeID` BIGINT NOT NULL, `Name` VARCHAR(225) NULL, PRIMARY KEY (`RuleActionParameterID`),
              KEY `IX_RuleActionParameter_RuleActionTypeID` (`RuleActionTypeID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `RuleActionParameterValue` (
              `RuleActionParameterValueID` BIGINT NOT NULL AUTO_INCREMENT, `RuleActionParameterID` BIGINT NOT NULL,
              `RuleActionID` BIGINT NOT NULL, `Value` TEXT NULL, PRIMARY KEY (`RuleActionParameterValueID`),
              KEY `IX_RuleActionParameterValue_RuleActionID` (`RuleActionID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `SensorDisplay` (
              `SensorDisplayID` BIGINT NOT NULL AUTO_INCREMENT, `ApplicationID` BIGINT NOT NULL,
              `DisplayValue` VARCHAR(255) NULL, `DisplaySample` VARCHAR(255) NULL, `TranslationValue` VARCHAR(2000) NULL,
              `IsDefault` TINYINT(1) NOT NULL DEFAULT 0, PRIMARY KEY (`SensorDisplayID`),
              KEY `IX_SensorDisplay_ApplicationID` (`ApplicationID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `SensorDisplayDatum` (
              `SensorDisplayDatumID` BIGINT NOT NULL AUTO_INCREMENT, `SensorDisplayID` BIGINT NOT NULL,
              `DataIndex` INT NOT NULL, `Name` VARCHAR(225) NULL, PRIMARY KEY (`SensorDisplayDatumID`),
              KEY `IX_SensorDisplayDatum_SensorDisplayID` (`SensorDisplayID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `SensorDisplayComputation` (
              `SensorDisplayComputationID` BIGINT NOT NULL AUTO_INCREMENT, `SensorDisplayID` BIGINT NULL, `DataIndex` INT NULL,
              `Expression` VARCHAR(255) NULL, `Type` VARCHAR(25) NULL, PRIMARY KEY (`SensorDisplayComputationID`),
              KEY `IX_SensorDisplayComputation_SensorDisplayID` (`SensorDisplayID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `Plugin` (
              `PluginID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(255) NULL, `Svg` TEXT NULL, `Url` TEXT NULL,
              `Class` VARCHAR(255) NULL, `Path` VARCHAR(255) NULL, `IsActive` TINYINT(1) NOT NULL DEFAULT 0,
              `IsOemPlugin` TINYINT(1) NOT NULL DEFAULT 0, PRIMARY KEY (`PluginID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `PluginView` (
              `PluginViewID` BIGINT NOT NULL AUTO_INCREMENT, `PluginID` BIGINT NULL, `Location` VARCHAR(255) NOT NULL,
              `Content` LONGTEXT NULL, `LastModified` DATETIME NULL, `LastRequested` DATETIME NULL,
              PRIMARY KEY (`PluginViewID`), UNIQUE KEY `UX_PluginView_Location` (`Location`),
              KEY `IX_PluginView_PluginID` (`PluginID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `PowerSource` (
              `PowerSourceID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(255) NULL,
              `MinimumVoltage` DOUBLE NOT NULL DEFAULT 0, `MaximumVoltage` DOUBLE NOT NULL DEFAULT 0,
              PRIMARY KEY (`PowerSourceID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `GatewayMessage` (
              `GatewayMessageID` BIGINT NOT NULL AUTO_INCREMENT, `ReceivedDate` DATETIME NOT NULL,
              PRIMARY KEY (`GatewayMessageID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            CREATE TABLE IF NOT EXISTS `Application` (
              `ApplicationID` BIGINT NOT NULL AUTO_INCREMENT, `Name` VARCHAR(255) NULL,
              PRIMARY KEY (`ApplicationID`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
            """;

        /// <summary>
        /// The catalogue rows carry explicit IDs so that the same IDs exist in every database. For
        /// example, RuleParameter 1 links type 1 ('Number') to definition type 1 ('Low Battery'),
        /// and RuleActionParameter 4 links type 3 ('Sensor') to action type 2. RuleAction 1 uses
        /// RuleDefinitionID 0, which AUTO_INCREMENT does not hand out, so no RuleDefinition row
        /// owns it. SensorDisplay application IDs 2 and 3 match SensorApplications.Temperature and
        /// DryContact, while 12, 13 and 76 are IDs outside that enum. The two temperature
        /// computations agree with their samples: 21.5 * 1.8 + 32 = 70.7. Doubling the quote in
        /// mother''s escapes it inside the SQL string.
        /// </summary>
        private const string SeedSql = """
            -- ConfigData (keys read without a usable code default)
            INSERT IGNORE INTO `ConfigData` (`KeyName`, `Value`) VALUES
              ('WorkFactor', '100000'), ('DefaultFirmwareVersion', '2.0.0.0'), ('ExecutionPath', ''),
              ('EnablePlugins', 'false'), ('CSVArchiveEnabled', 'False'), ('CSVArchivePath', ''), ('SMTPHost', ''),
              ('SMTPPort', '25'), ('SMTPUser', ''), ('SMTPPassword', ''), ('SMTPFromName', ''), ('SMTPFromEmail', ''),
              ('SMTPUseSSL', 'false');
            -- BACnetConfig (values = the code's own fallbacks)
            INSERT IGNORE INTO `BACnetConfig` (`Key`, `Name`, `Value`) VALUES
              ('BACnet', 'BACnet enabled', 'False'), ('NodeID', 'BACnet device instance', '2010'),
              ('DeviceName', 'BACnet device name', 'Express BACnet'), ('Port', 'BACnet/IP UDP port', '47808'),
              ('BatteryLevel', 'Publish battery points', 'False'), ('SignalStrength', 'Publish signal points', 'False'),
              ('State', 'Publish state points', 'False');
            -- Rule engine catalogue (ids are read by 003 and SettingsController)
            INSERT IGNORE INTO `RuleParameterType` (`RuleParameterTypeID`, `Name`) VALUES
              (1, 'Number'), (2, 'Text'), (3, 'Comparison'), (4, 'Application'), (5, 'Sensor Display'), (6, 'Sensor Display Datum');
            INSERT IGNORE INTO `RuleDefinitionType` (`RuleDefinitionTypeID`, `Name`, `Description`, `Class`, `Dll`) VALUES
              (1, 'Low Battery', 'Battery at or below a level', 'LowBattery', 'Express_Core_Rules.dll'),
              (2, 'Sensor Reading', 'A reading compared with >, < or =', 'SensorReading', 'Express_Core_Rules.dll');
            INSERT IGNORE INTO `RuleParameter` (`RuleParameterID`, `RuleParameterTypeID`, `RuleDefinitionTypeID`, `Name`) VALUES
              (1, 1, 1, 'Low Battery Level'), (2, 2, 2, 'Trigger Value'), (3, 3, 2, 'Trigger Type'), (4, 4, 2, 'Application'),
              (5, 5, 2, 'Sensor Display'), (6, 6, 2, 'Sensor Display Datum');
            INSERT IGNORE INTO `RuleActionParameterType` (`RuleActionParameterTypeID`, `Name`) VALUES
              (1, 'Text'), (2, 'Number'), (3, 'Sensor'), (4, 'Flag (0/1)'), (5, 'Recipient List');
            INSERT IGNORE INTO `RuleActionType` (`RuleActionTypeID`, `Name`, `Description`, `Class`, `Dll`) VALUES
              (1, 'Send Email', 'E-mail the recipients', 'SendEmail', 'Express_Core_Rules.dll'),
              (2, 'Control Unit Command', 'Queue a relay command', 'CommandControlUnit', 'Express_Core_Rules.dll'),
              (3, 'Local Alert', 'Queue a message on a local alert', 'CommandLocalAlert', 'Express_Core_Rules.dll');
            INSERT IGNORE INTO `RuleActionParameter` (`RuleActionParameterID`, `RuleActionParameterTypeID`, `RuleActionTypeID`, `Name`) VALUES
              (1, 1, 1, 'Subject'), (2, 1, 1, 'Message'), (3, 5, 1, 'Recipients'), (4, 3, 2, 'Sensor'),
              (5, 2, 2, 'Relay (1 or 2)'), (6, 2, 2, 'State (1 off, 2 on, 3 toggle)'), (7, 2, 2, 'Timeout (s, 0-43200)'),
              (8, 4, 3, 'Red Strobe'), (9, 4, 3, 'Violet'), (10, 4, 3, 'Beacon'), (11, 1, 3, 'Message');
            -- RuleAction 1 = the SMTP test that SettingsController.SendEmail runs; it must have NO parameter values.
            INSERT IGNORE INTO `RuleAction` (`RuleActionID`, `RuleActionTypeID`, `RuleDefinitionID`, `Name`) VALUES
              (1, 1, 0, 'SMTP Test');
            -- Sensor displays (one IsDefault row per ApplicationID that can be added)
            INSERT IGNORE INTO `SensorDisplay` (`SensorDisplayID`, `ApplicationID`, `DisplayValue`, `DisplaySample`, `TranslationValue`, `IsDefault`) VALUES
              (1, 2, '}0{ °C', '21.5 °C', '', 1), (2, 2, '}0{ °F', '70.7 °F', '', 0),
              (3, 12, 'Relay 1: }0{, Relay 2: }1{', 'Relay 1: On, Relay 2: Off', '[{"True":"On","False":"Off"}]', 1),
              (4, 13, '', '', '[{"True":"True","False":"False"}]', 1),
              (5, 76, 'Relay: }0{', 'Relay: On', '[{"True":"On","False":"Off"}]', 1),
              (6, 3, '}0{', 'Closed', '[{"True":"Closed","False":"Open"}]', 1);
            INSERT IGNORE INTO `SensorDisplayComputation` (`SensorDisplayComputationID`, `SensorDisplayID`, `DataIndex`, `Expression`, `Type`) VALUES
              (1, 1, 0, '{0}', 'Temperature'), (2, 2, 0, '{0}*1.8+32', 'Temperature');
            INSERT IGNORE INTO `SensorDisplayDatum` (`SensorDisplayDatumID`, `SensorDisplayID`, `DataIndex`, `Name`) VALUES
              (1, 1, 0, 'Temperature (raw)'), (2, 1, 1, 'Temperature (calculated)'), (3, 2, 0, 'Temperature (raw)'),
              (4, 2, 1, 'Temperature (calculated)'), (5, 6, 0, 'Contact (raw)'), (6, 6, 1, 'Contact (translated)');
            -- Built-in BACnet plugin
            INSERT IGNORE INTO `Plugin` (`PluginID`, `Name`, `Svg`, `Url`, `Class`, `Path`, `IsActive`, `IsOemPlugin`) VALUES
              (1, 'BACnet', '', '/Plugin/BACnet_Core_Config', 'BACnet_Core.BACnetEngine', 'Express_Core.dll', 1, 1);
            -- Security questions (forgot-password flow needs >= 3)
            INSERT IGNORE INTO `SecurityQuestion` (`SecurityQuestionID`, `Question`) VALUES
              (1, 'What was the name of your first pet?'), (2, 'In what city were you born?'),
              (3, 'What was the name of your first school?'), (4, 'What is your mother''s maiden name?'),
              (5, 'What was the make of your first car?'), (6, 'What is the name of the street you grew up on?');
            -- Power sources (DataMessage.Battery and Gateway.Battery turn a voltage into a percentage)
            INSERT IGNORE INTO `PowerSource` (`PowerSourceID`, `Name`, `MinimumVoltage`, `MaximumVoltage`) VALUES
              (1, 'Two AA batteries (3.0 V)', 2.0, 3.0);
            """;
    }
}
