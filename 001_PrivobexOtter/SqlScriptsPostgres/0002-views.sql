-- Views read by the routines and by the data layer's built-in batches (Infrastructure_GetInfrastructure,
-- Servers_GetServer, Servers_SearchServers). Configuration state codes: C current, D drifted, U unknown.

CREATE VIEW "Servers_Slim" AS
SELECT S."Server_Id",
       S."Server_Name",
       S."RoutineConfigurationUsage_Code",
       S."Agent_Configuration"::TEXT AS "Agent_Configuration",
       S."Active_Indicator",
       S."CollectOperations_Csv",
       S."AgentStatus_Code",
       S."Agent_Version",
       S."ServerInformation_Configuration"::TEXT AS "ServerInformation_Configuration",
       S."LatestCollection_Execution_Id",
       S."LatestRemediation_Execution_Id"
  FROM "Servers" S;

CREATE VIEW "Environments_Slim" AS
SELECT E."Environment_Id",
       E."Environment_Name",
       E."Parent_Environment_Id",
       P."Environment_Name" AS "Parent_Environment_Name"
  FROM "Environments" E
  LEFT JOIN "Environments" P
         ON P."Environment_Id" = E."Parent_Environment_Id";

CREATE VIEW "ServerRoles_Slim" AS
SELECT R."ServerRole_Id",
       R."ServerRole_Name",
       R."Raft_Id",
       R."CollectOperations_Csv"
  FROM "ServerRoles" R;

CREATE VIEW "ServerRoleServers_Slim" AS
SELECT SRS."ServerRole_Id",
       SRS."Server_Id",
       CAST(CASE
                WHEN NOT EXISTS (SELECT 1 FROM "ServerConfigurations" SC
                                  WHERE SC."Server_Id" = SRS."Server_Id" AND SC."CollectedFor_ServerRole_Id" = SRS."ServerRole_Id") THEN 'U'
                WHEN EXISTS (SELECT 1 FROM "ServerConfigurations" SC
                              WHERE SC."Server_Id" = SRS."Server_Id" AND SC."CollectedFor_ServerRole_Id" = SRS."ServerRole_Id"
                                AND SC."DriftDetected_Indicator") THEN 'D'
                ELSE 'C'
            END AS CHAR(1)) AS "ConfigurationState_Code"
  FROM "ServerRoleServers" SRS;

CREATE VIEW "ServerRoleDependencies_Extended" AS
SELECT D."ServerRole_Id",
       R."ServerRole_Name",
       D."DependsOn_ServerRole_Id",
       DR."ServerRole_Name" AS "DependsOn_ServerRole_Name"
  FROM "ServerRoleDependencies" D
 INNER JOIN "ServerRoles" R ON R."ServerRole_Id" = D."ServerRole_Id"
 INNER JOIN "ServerRoles" DR ON DR."ServerRole_Id" = D."DependsOn_ServerRole_Id";

CREATE VIEW "Servers_Extended" AS
SELECT S."Server_Id",
       S."Server_Name",
       S."RoutineConfigurationUsage_Code",
       S."Agent_Configuration"::TEXT AS "Agent_Configuration",
       S."Active_Indicator",
       S."CollectOperations_Csv",
       S."AgentStatus_Code",
       S."Agent_Version",
       S."ServerInformation_Configuration"::TEXT AS "ServerInformation_Configuration",
       CAST(CASE
                WHEN NOT EXISTS (SELECT 1 FROM "ServerConfigurations" SC WHERE SC."Server_Id" = S."Server_Id") THEN 'U'
                WHEN EXISTS (SELECT 1 FROM "ServerConfigurations" SC WHERE SC."Server_Id" = S."Server_Id" AND SC."DriftDetected_Indicator") THEN 'D'
                ELSE 'C'
            END AS CHAR(1)) AS "ConfigurationState_Code",
       EXISTS (SELECT 1 FROM "ServerRoleServers" SRS WHERE SRS."Server_Id" = S."Server_Id") AS "HasRoles_Indicator",
       S."LatestCollection_Execution_Id",
       LC."ExecutionRunState_Code" AS "LatestCollection_ExecutionRunState_Code",
       LC."ExecutionStatus_Code" AS "LatestCollection_ExecutionStatus_Code",
       LC."Start_Date" AS "LatestCollection_Start_Date",
       S."LatestRemediation_Execution_Id",
       LR."ExecutionRunState_Code" AS "LatestRemediation_ExecutionRunState_Code",
       LR."ExecutionStatus_Code" AS "LatestRemediation_ExecutionStatus_Code",
       LR."Start_Date" AS "LatestRemediation_Start_Date",
       COALESCE(LR."ExecutionRunState_Code" IN ('P', 'X'), FALSE) AS "PendingRemediation_Indicator"
  FROM "Servers" S
  LEFT JOIN "Executions" LC ON LC."Execution_Id" = S."LatestCollection_Execution_Id"
  LEFT JOIN "Executions" LR ON LR."Execution_Id" = S."LatestRemediation_Execution_Id";

CREATE VIEW "ServerConfigurations_Extended" AS
SELECT SC."Server_Id",
       S."Server_Name",
       SC."ServerConfigurationType_Name",
       SC."ServerConfigurationKey_Name",
       SC."CollectedFor_ServerRole_Id",
       R."ServerRole_Name",
       SC."CollectedOn_Execution_Id",
       E."Start_Date" AS "CollectedOn_Execution_Start_Date",
       SC."DriftDetected_Indicator",
       SC."ServerConfiguration_Configuration"::TEXT AS "ServerConfiguration_Configuration"
  FROM "ServerConfigurations" SC
 INNER JOIN "Servers" S ON S."Server_Id" = SC."Server_Id"
  LEFT JOIN "ServerRoles" R ON R."ServerRole_Id" = SC."CollectedFor_ServerRole_Id"
  LEFT JOIN "Executions" E ON E."Execution_Id" = SC."CollectedOn_Execution_Id";

CREATE VIEW "ServerRoles_Extended" AS
WITH RoleServers AS
(
    SELECT SRS."ServerRole_Id",
           COUNT(*)::INTEGER AS "Servers_Count",
           COUNT(*) FILTER (WHERE SRS."ConfigurationState_Code" = 'D')::INTEGER AS "Drifted_Count",
           COUNT(*) FILTER (WHERE SRS."ConfigurationState_Code" = 'U')::INTEGER AS "Unknown_Count",
           COUNT(*) FILTER (WHERE SRS."ConfigurationState_Code" = 'D' AND S."RoutineConfigurationUsage_Code" IN ('M', 'A'))::INTEGER AS "Remediable_Count",
           BOOL_OR(S."AgentStatus_Code" = 'E') AS "AgentError",
           BOOL_OR(COALESCE(LC."ExecutionStatus_Code" = 'E', FALSE)) AS "CollectionError"
      FROM "ServerRoleServers_Slim" SRS
     INNER JOIN "Servers" S ON S."Server_Id" = SRS."Server_Id"
      LEFT JOIN "Executions" LC ON LC."Execution_Id" = S."LatestCollection_Execution_Id"
     GROUP BY SRS."ServerRole_Id"
)
SELECT R."ServerRole_Id",
       R."ServerRole_Name",
       R."Description_Text",
       R."Raft_Id",
       RF."Raft_Name",
       R."CollectOperations_Csv",
       CAST(CASE
                WHEN COALESCE(RS."Servers_Count", 0) = 0 OR RS."Unknown_Count" = RS."Servers_Count" THEN 'U'
                WHEN RS."Drifted_Count" > 0 THEN 'D'
                WHEN RS."Unknown_Count" > 0 THEN 'U'
                ELSE 'C'
            END AS CHAR(1)) AS "ConfigurationState_Code",
       COALESCE(RS."Servers_Count", 0) AS "Servers_Count",
       (SELECT COUNT(DISTINCT ES."Environment_Id")::INTEGER
          FROM "ServerRoleServers" SRS
         INNER JOIN "EnvironmentServers" ES ON ES."Server_Id" = SRS."Server_Id"
         WHERE SRS."ServerRole_Id" = R."ServerRole_Id") AS "Environments_Count",
       COALESCE(RS."Remediable_Count", 0) AS "Remediable_Servers_Count",
       COALESCE(RS."AgentError", FALSE) AS "ServerAgentError_Indicator",
       COALESCE(RS."CollectionError", FALSE) AS "ServerCollectionError_Indicator",
       R."LatestCollection_Execution_Id",
       LC."ExecutionRunState_Code" AS "LatestCollection_ExecutionRunState_Code",
       LC."ExecutionStatus_Code" AS "LatestCollection_ExecutionStatus_Code",
       LC."Start_Date" AS "LatestCollection_Start_Date",
       R."LatestRemediation_Execution_Id",
       LR."ExecutionRunState_Code" AS "LatestRemediation_ExecutionRunState_Code",
       LR."ExecutionStatus_Code" AS "LatestRemediation_ExecutionStatus_Code",
       LR."Start_Date" AS "LatestRemediation_Start_Date",
       COALESCE(LR."ExecutionRunState_Code" IN ('P', 'X'), FALSE) AS "PendingRemediation_Indicator"
  FROM "ServerRoles" R
  LEFT JOIN RoleServers RS ON RS."ServerRole_Id" = R."ServerRole_Id"
  LEFT JOIN "Rafts" RF ON RF."Raft_Id" = R."Raft_Id"
  LEFT JOIN "Executions" LC ON LC."Execution_Id" = R."LatestCollection_Execution_Id"
  LEFT JOIN "Executions" LR ON LR."Execution_Id" = R."LatestRemediation_Execution_Id";

CREATE VIEW "ServerRoleServers_Extended" AS
SELECT SRS."ServerRole_Id",
       SRS."Server_Id",
       SRS."ConfigurationState_Code",
       S."Server_Name",
       S."Active_Indicator",
       S."Agent_Configuration"::TEXT AS "Agent_Configuration",
       S."Agent_Version",
       S."AgentStatus_Code",
       S."RoutineConfigurationUsage_Code",
       S."CollectOperations_Csv" AS "Server_CollectOperations_Csv",
       S."LatestCollection_Execution_Id" AS "Server_LatestCollection_Execution_Id",
       S."LatestRemediation_Execution_Id" AS "Server_LatestRemediation_Execution_Id",
       R."ServerRole_Name",
       R."Description_Text",
       R."Raft_Id",
       R."ConfigurationState_Code" AS "Role_ConfigurationState_Code",
       R."CollectOperations_Csv" AS "ServerRole_CollectOperations_Csv",
       R."LatestCollection_Execution_Id" AS "ServerRole_LatestCollection_Execution_Id",
       R."LatestRemediation_Execution_Id" AS "ServerRole_LatestRemediation_Execution_Id"
  FROM "ServerRoleServers_Slim" SRS
 INNER JOIN "Servers" S ON S."Server_Id" = SRS."Server_Id"
 INNER JOIN "ServerRoles_Extended" R ON R."ServerRole_Id" = SRS."ServerRole_Id";

CREATE VIEW "Environments_Extended" AS
WITH EnvServers AS
(
    SELECT ES."Environment_Id",
           COUNT(*)::INTEGER AS "Servers_Count",
           COUNT(*) FILTER (WHERE SX."ConfigurationState_Code" = 'D')::INTEGER AS "Drifted_Count",
           COUNT(*) FILTER (WHERE SX."ConfigurationState_Code" = 'U')::INTEGER AS "Unknown_Count",
           BOOL_OR(SX."AgentStatus_Code" = 'E') AS "AgentError",
           BOOL_OR(COALESCE(SX."LatestCollection_ExecutionStatus_Code" = 'E', FALSE)) AS "CollectionError"
      FROM "EnvironmentServers" ES
     INNER JOIN "Servers_Extended" SX ON SX."Server_Id" = ES."Server_Id"
     GROUP BY ES."Environment_Id"
)
SELECT E."Environment_Id",
       E."Environment_Name",
       E."Parent_Environment_Id",
       E."Parent_Environment_Name",
       CAST(CASE
                WHEN COALESCE(ESV."Servers_Count", 0) = 0 OR ESV."Unknown_Count" = ESV."Servers_Count" THEN 'U'
                WHEN ESV."Drifted_Count" > 0 THEN 'D'
                WHEN ESV."Unknown_Count" > 0 THEN 'U'
                ELSE 'C'
            END AS CHAR(1)) AS "ConfigurationState_Code",
       COALESCE(ESV."Servers_Count", 0) AS "Servers_Count",
       (SELECT COUNT(DISTINCT SRS."ServerRole_Id")::INTEGER
          FROM "EnvironmentServers" ES
         INNER JOIN "ServerRoleServers" SRS ON SRS."Server_Id" = ES."Server_Id"
         WHERE ES."Environment_Id" = E."Environment_Id") AS "Roles_Count",
       COALESCE(ESV."AgentError", FALSE) AS "ServerAgentError_Indicator",
       COALESCE(ESV."CollectionError", FALSE) AS "ServerCollectionError_Indicator"
  FROM "Environments_Slim" E
  LEFT JOIN EnvServers ESV ON ESV."Environment_Id" = E."Environment_Id";

CREATE VIEW "Executions_Extended" AS
SELECT X."Execution_Id",
       X."ExecutionType_Code",
       X."ExecutionType_Name",
       X."Start_Date",
       X."End_Date",
       X."ExecutionRunState_Code",
       X."ExecutionStatus_Code",
       X."Execution_Configuration"::TEXT AS "Execution_Configuration",
       X."Job_Id",
       X."Server_Id",
       X."ClusterNode_Id",
       X."CreatedBy_User_Name",
       X."CanceledBy_User_Name",
       X."CanceledOn_Date",
       X."DriftDetected_Indicator",
       J."Job_Name",
       J."Job_Configuration"::TEXT AS "Job_Configuration",
       J."JobState_Code",
       J."LastRun_Date",
       J."TriggeredBy_Template_Name",
       S."Server_Name"
  FROM "Executions" X
  LEFT JOIN "Jobs" J ON J."Job_Id" = X."Job_Id"
  LEFT JOIN "Servers" S ON S."Server_Id" = X."Server_Id";

CREATE VIEW "Jobs_Extended" AS
SELECT J."Job_Id",
       J."Job_Name",
       J."Job_Configuration"::TEXT AS "Job_Configuration",
       J."JobState_Code",
       J."LastRun_Date",
       J."Recurring_Indicator",
       J."TriggeredBy_Template_Name",
       L."Execution_Id" AS "Latest_Execution_Id",
       L."Start_Date" AS "Latest_Execution_Start_Date",
       L."ExecutionRunState_Code" AS "Latest_ExecutionRunState_Code",
       L."ExecutionStatus_Code" AS "Latest_ExecutionStatus_Code"
  FROM "Jobs" J
  LEFT JOIN LATERAL
       (SELECT X."Execution_Id", X."Start_Date", X."ExecutionRunState_Code", X."ExecutionStatus_Code"
          FROM "Executions" X
         WHERE X."Job_Id" = J."Job_Id"
         ORDER BY X."Execution_Id" DESC
         LIMIT 1) L ON TRUE;

CREATE VIEW "Credentials_Extended" AS
SELECT C."Credential_Id",
       C."Credential_Name",
       C."Environment_Id",
       E."Environment_Name",
       C."LegacyResourceCredentialType_Name",
       C."Configuration_Xml"::TEXT AS "Configuration_Xml",
       C."LegacyConfiguration_Bytes",
       C."Credential_Description",
       C."AllowFunctionAccess_Indicator"
  FROM "Credentials" C
  LEFT JOIN "Environments" E ON E."Environment_Id" = C."Environment_Id";

CREATE VIEW "LogMessages_Extended" AS
SELECT M."LogMessage_Id",
       M."Logged_Date",
       M."Message_Level",
       M."Message_Text",
       M."Category_Name",
       M."Details_Bytes",
       M."ShowNotification_Indicator",
       M."Job_Id",
       J."Job_Name",
       M."Server_Id",
       S."Server_Name",
       M."Environment_Id",
       E."Environment_Name"
  FROM "LogMessages" M
  LEFT JOIN "Jobs" J ON J."Job_Id" = M."Job_Id"
  LEFT JOIN "Servers" S ON S."Server_Id" = M."Server_Id"
  LEFT JOIN "Environments" E ON E."Environment_Id" = M."Environment_Id";

CREATE VIEW "Privileges_Extended" AS
SELECT P."Privilege_Id",
       P."Principal_Name",
       P."PrincipalType_Code",
       P."Role_Id",
       R."Role_Name",
       P."Environment_Id",
       E."Environment_Name",
       P."PrivilegeType_Code"
  FROM "Privileges" P
 INNER JOIN "Roles" R ON R."Role_Id" = P."Role_Id"
  LEFT JOIN "Environments" E ON E."Environment_Id" = P."Environment_Id";

CREATE VIEW "RoleTasks_Extended" AS
SELECT RT."Role_Id",
       R."Role_Name",
       R."Role_Description",
       RT."Task_Id",
       T."Task_Name"
  FROM "RoleTasks" RT
 INNER JOIN "Roles" R ON R."Role_Id" = RT."Role_Id"
 INNER JOIN "Tasks" T ON T."Task_Id" = RT."Task_Id";

CREATE VIEW "ServerPackages_Extended" AS
SELECT P."Server_Id",
       S."Server_Name",
       P."PackageType_Name",
       P."Package_Name",
       P."Package_Version",
       P."Url_Text",
       P."PackageDetails_Xml"::TEXT AS "PackageDetails_Xml",
       P."CollectedFor_ServerRole_Id",
       R."ServerRole_Name" AS "CollectedFor_ServerRole_Name",
       P."CollectedOn_Execution_Id",
       X."Start_Date" AS "CollectedOn_Execution_Start_Date",
       X."End_Date" AS "CollectedOn_Execution_End_Date"
  FROM "ServerPackages" P
 INNER JOIN "Servers" S ON S."Server_Id" = P."Server_Id"
  LEFT JOIN "ServerRoles" R ON R."ServerRole_Id" = P."CollectedFor_ServerRole_Id"
  LEFT JOIN "Executions" X ON X."Execution_Id" = P."CollectedOn_Execution_Id";

CREATE VIEW "ServerContainers_Extended" AS
SELECT C."Server_Id",
       S."Server_Name",
       C."Container_Id",
       C."Container_Name",
       C."Image_Tag_Name",
       C."Image_Id",
       C."ContainerDetails_Configuration"::TEXT AS "ContainerDetails_Configuration",
       C."CollectedFor_ServerRole_Id",
       R."ServerRole_Name" AS "CollectedFor_ServerRole_Name",
       C."CollectedOn_Execution_Id",
       X."Start_Date" AS "CollectedOn_Execution_Start_Date",
       X."End_Date" AS "CollectedOn_Execution_End_Date"
  FROM "ServerContainers" C
 INNER JOIN "Servers" S ON S."Server_Id" = C."Server_Id"
  LEFT JOIN "ServerRoles" R ON R."ServerRole_Id" = C."CollectedFor_ServerRole_Id"
  LEFT JOIN "Executions" X ON X."Execution_Id" = C."CollectedOn_Execution_Id";

CREATE VIEW "RaftItems_Extended" AS
SELECT I."RaftItem_Id",
       I."Raft_Id",
       I."RaftItemType_Code",
       I."RaftItem_Name",
       I."Active_Indicator",
       V."RaftItemVersion_Number",
       V."ModifiedOn_Date",
       V."ModifiedBy_User_Name",
       V."Content_Bytes",
       OCTET_LENGTH(V."Content_Bytes")::BIGINT AS "RaftItem_Size"
  FROM "RaftItems" I
 INNER JOIN LATERAL
       (SELECT RV.*
          FROM "RaftItemVersions" RV
         WHERE RV."RaftItem_Id" = I."RaftItem_Id"
         ORDER BY RV."RaftItemVersion_Number" DESC
         LIMIT 1) V ON TRUE;
