-- Servers, environments, server roles, variables and collected configuration. On update a null
-- argument leaves the stored value unchanged; a null *_Csv leaves the memberships unchanged and an
-- empty one clears them.

-- Servers

CREATE FUNCTION "Servers_CreateOrUpdateServer"("@Server_Name" TEXT, "@RoutineConfigurationUsage_Code" TEXT, "@ServerRoleIds_Csv" TEXT, "@EnvironmentIds_Csv" TEXT,
                                               "@Agent_Configuration" XML, "@Active_Indicator" BOOLEAN, "@CollectOperations_Csv" TEXT, INOUT "@Server_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Server_Id" IS NULL THEN
        INSERT INTO "Servers" ("Server_Name", "RoutineConfigurationUsage_Code", "Agent_Configuration", "Active_Indicator", "CollectOperations_Csv")
        VALUES ("@Server_Name", COALESCE("@RoutineConfigurationUsage_Code", 'N'), "@Agent_Configuration", COALESCE("@Active_Indicator", TRUE), "@CollectOperations_Csv")
        RETURNING "Server_Id" INTO "@Server_Id";
    ELSE
        UPDATE "Servers"
           SET "Server_Name" = COALESCE("@Server_Name", "Server_Name"),
               "RoutineConfigurationUsage_Code" = COALESCE("@RoutineConfigurationUsage_Code", "RoutineConfigurationUsage_Code"),
               "Agent_Configuration" = COALESCE("@Agent_Configuration", "Agent_Configuration"),
               "Active_Indicator" = COALESCE("@Active_Indicator", "Active_Indicator"),
               "CollectOperations_Csv" = COALESCE("@CollectOperations_Csv", "CollectOperations_Csv")
         WHERE "Server_Id" = "@Server_Id";
    END IF;

    IF "@ServerRoleIds_Csv" IS NOT NULL THEN
        DELETE FROM "ServerRoleServers"
         WHERE "Server_Id" = "@Server_Id"
           AND "ServerRole_Id" NOT IN (SELECT "Csv_ToIntegers"("@ServerRoleIds_Csv"));
        INSERT INTO "ServerRoleServers" ("ServerRole_Id", "Server_Id")
        SELECT R."ServerRole_Id", "@Server_Id"
          FROM "ServerRoles" R
         WHERE R."ServerRole_Id" IN (SELECT "Csv_ToIntegers"("@ServerRoleIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;

    IF "@EnvironmentIds_Csv" IS NOT NULL THEN
        DELETE FROM "EnvironmentServers"
         WHERE "Server_Id" = "@Server_Id"
           AND "Environment_Id" NOT IN (SELECT "Csv_ToIntegers"("@EnvironmentIds_Csv"));
        INSERT INTO "EnvironmentServers" ("Environment_Id", "Server_Id")
        SELECT E."Environment_Id", "@Server_Id"
          FROM "Environments" E
         WHERE E."Environment_Id" IN (SELECT "Csv_ToIntegers"("@EnvironmentIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;
END;
$$;

CREATE PROCEDURE "Servers_DeleteServer"("@Server_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Servers" WHERE "Server_Id" = "@Server_Id";
$$;

CREATE FUNCTION "Servers_GetServerSlim"("@Server_Id" INTEGER, "@Server_Name" TEXT) RETURNS SETOF "Servers_Slim"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Servers_Slim"
     WHERE ("@Server_Id" IS NULL AND LOWER("Server_Name") = LOWER("@Server_Name"))
        OR "Server_Id" = "@Server_Id";
$$;

CREATE FUNCTION "Servers_GetServers"("@IncludeInactive_Indicator" BOOLEAN) RETURNS SETOF "Servers_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Servers_Extended"
     WHERE "Active_Indicator" OR COALESCE("@IncludeInactive_Indicator", FALSE)
     ORDER BY "Server_Name";
$$;

CREATE FUNCTION "Servers_GetServersSlim"("@IncludeInactive_Indicator" BOOLEAN) RETURNS SETOF "Servers_Slim"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Servers_Slim"
     WHERE "Active_Indicator" OR COALESCE("@IncludeInactive_Indicator", FALSE)
     ORDER BY "Server_Name";
$$;

CREATE FUNCTION "Servers_GetServersByRoleName"("@ServerRole_Name" TEXT) RETURNS SETOF "Servers_Extended"
LANGUAGE sql STABLE AS $$
    SELECT S.*
      FROM "Servers_Extended" S
     WHERE S."Server_Id" IN (SELECT SRS."Server_Id"
                               FROM "ServerRoleServers" SRS
                              INNER JOIN "ServerRoles" R ON R."ServerRole_Id" = SRS."ServerRole_Id"
                              WHERE LOWER(R."ServerRole_Name") = LOWER("@ServerRole_Name"))
     ORDER BY S."Server_Name";
$$;

-- Used by the data layer's Servers_SearchServers batch; every given criterion must match.
CREATE FUNCTION "Servers_SearchServers_FilterServers"("@Has_ServerRole_Id" INTEGER, "@In_Environment_Id" INTEGER, "@Server_NamesCsv" TEXT,
                                                      "@Has_ServerRole_NamesCsv" TEXT, "@In_Environment_NamesCsv" TEXT)
RETURNS SETOF "Servers_Extended"
LANGUAGE sql STABLE AS $$
    SELECT S.*
      FROM "Servers_Extended" S
     WHERE ("@Has_ServerRole_Id" IS NULL
            OR EXISTS (SELECT 1 FROM "ServerRoleServers" SRS WHERE SRS."Server_Id" = S."Server_Id" AND SRS."ServerRole_Id" = "@Has_ServerRole_Id"))
       AND ("@In_Environment_Id" IS NULL
            OR EXISTS (SELECT 1 FROM "EnvironmentServers" ES WHERE ES."Server_Id" = S."Server_Id" AND ES."Environment_Id" = "@In_Environment_Id"))
       AND ("@Server_NamesCsv" IS NULL
            OR LOWER(S."Server_Name") IN (SELECT LOWER(N) FROM "Csv_ToStrings"("@Server_NamesCsv") N))
       AND ("@Has_ServerRole_NamesCsv" IS NULL
            OR EXISTS (SELECT 1
                         FROM "ServerRoleServers" SRS
                        INNER JOIN "ServerRoles" R ON R."ServerRole_Id" = SRS."ServerRole_Id"
                        WHERE SRS."Server_Id" = S."Server_Id"
                          AND LOWER(R."ServerRole_Name") IN (SELECT LOWER(N) FROM "Csv_ToStrings"("@Has_ServerRole_NamesCsv") N)))
       AND ("@In_Environment_NamesCsv" IS NULL
            OR EXISTS (SELECT 1
                         FROM "EnvironmentServers" ES
                        INNER JOIN "Environments" E ON E."Environment_Id" = ES."Environment_Id"
                        WHERE ES."Server_Id" = S."Server_Id"
                          AND LOWER(E."Environment_Name") IN (SELECT LOWER(N) FROM "Csv_ToStrings"("@In_Environment_NamesCsv") N)));
$$;

CREATE PROCEDURE "Servers_UpdateServerStatus"("@Server_Id" INTEGER, "@ServerStatus_Code" TEXT, "@Agent_Version" TEXT, "@ServerInformation_Configuration" XML)
LANGUAGE sql AS $$
    UPDATE "Servers"
       SET "AgentStatus_Code" = COALESCE(LEFT("@ServerStatus_Code", 1), "AgentStatus_Code"),
           "Agent_Version" = COALESCE("@Agent_Version", "Agent_Version"),
           "ServerInformation_Configuration" = COALESCE("@ServerInformation_Configuration", "ServerInformation_Configuration")
     WHERE "Server_Id" = "@Server_Id";
$$;

-- Replaces the server's collected configuration (only the rows collected for the listed roles when
-- LimitToRoleIds_Csv is given) with the entries, a jsonb array of
-- {ServerConfigurationType_Name, ServerConfigurationKey_Name, DriftDetected_Indicator "Y"/"N",
-- CollectedFor_ServerRole_Id, ServerConfiguration_Configuration}.
CREATE PROCEDURE "Servers_RecordConfiguration"("@Server_Id" INTEGER, "@Execution_Id" INTEGER, "@LimitToRoleIds_Csv" TEXT, "@ServerConfigurationEntry_Table" JSONB)
LANGUAGE plpgsql AS $$
DECLARE
    "@Drift" BOOLEAN;
BEGIN
    DELETE FROM "ServerConfigurations"
     WHERE "Server_Id" = "@Server_Id"
       AND ("@LimitToRoleIds_Csv" IS NULL
            OR "CollectedFor_ServerRole_Id" IN (SELECT "Csv_ToIntegers"("@LimitToRoleIds_Csv")));

    INSERT INTO "ServerConfigurations" ("Server_Id", "ServerConfigurationType_Name", "ServerConfigurationKey_Name", "CollectedFor_ServerRole_Id",
                                        "CollectedOn_Execution_Id", "DriftDetected_Indicator", "ServerConfiguration_Configuration")
    SELECT DISTINCT ON (E->>'ServerConfigurationType_Name', E->>'ServerConfigurationKey_Name')
           "@Server_Id",
           E->>'ServerConfigurationType_Name',
           E->>'ServerConfigurationKey_Name',
           (SELECT R."ServerRole_Id" FROM "ServerRoles" R WHERE R."ServerRole_Id" = (E->>'CollectedFor_ServerRole_Id')::INTEGER),
           "@Execution_Id",
           COALESCE(UPPER(E->>'DriftDetected_Indicator') IN ('Y', 'TRUE'), FALSE),
           (E->>'ServerConfiguration_Configuration')::XML
      FROM JSONB_ARRAY_ELEMENTS(COALESCE("@ServerConfigurationEntry_Table", '[]'::JSONB)) E
    ON CONFLICT ("Server_Id", "ServerConfigurationType_Name", "ServerConfigurationKey_Name") DO UPDATE
       SET "CollectedFor_ServerRole_Id" = EXCLUDED."CollectedFor_ServerRole_Id",
           "CollectedOn_Execution_Id" = EXCLUDED."CollectedOn_Execution_Id",
           "DriftDetected_Indicator" = EXCLUDED."DriftDetected_Indicator",
           "ServerConfiguration_Configuration" = EXCLUDED."ServerConfiguration_Configuration";

    SELECT BOOL_OR(COALESCE(UPPER(E->>'DriftDetected_Indicator') IN ('Y', 'TRUE'), FALSE)) INTO "@Drift"
      FROM JSONB_ARRAY_ELEMENTS(COALESCE("@ServerConfigurationEntry_Table", '[]'::JSONB)) E;
    IF "@Drift" THEN
        UPDATE "Executions" SET "DriftDetected_Indicator" = TRUE WHERE "Execution_Id" = "@Execution_Id";
    END IF;
END;
$$;

CREATE FUNCTION "ServerConfigurations_GetConfiguration"("@Server_Id" INTEGER, "@ServerConfigurationType_Name" TEXT, "@ServerConfigurationKey_Name" TEXT)
RETURNS SETOF "ServerConfigurations_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerConfigurations_Extended"
     WHERE "Server_Id" = "@Server_Id"
       AND LOWER("ServerConfigurationType_Name") = LOWER("@ServerConfigurationType_Name")
       AND LOWER("ServerConfigurationKey_Name") = LOWER("@ServerConfigurationKey_Name");
$$;

CREATE FUNCTION "DemoServerConfigurations_GetConfigurations"("@Server_Name" TEXT, "@ServerConfigurationType_Name" TEXT, "@ServerConfigurationKey_Name" TEXT)
RETURNS TABLE ("Server_Name" VARCHAR, "ServerConfigurationType_Name" VARCHAR, "ServerConfigurationKey_Name" VARCHAR, "ServerConfiguration_Configuration" TEXT)
LANGUAGE sql STABLE AS $$
    SELECT D."Server_Name", D."ServerConfigurationType_Name", D."ServerConfigurationKey_Name", D."ServerConfiguration_Configuration"::TEXT
      FROM "DemoServerConfigurations" D
     WHERE ("@Server_Name" IS NULL OR LOWER(D."Server_Name") = LOWER("@Server_Name"))
       AND ("@ServerConfigurationType_Name" IS NULL OR LOWER(D."ServerConfigurationType_Name") = LOWER("@ServerConfigurationType_Name"))
       AND ("@ServerConfigurationKey_Name" IS NULL OR LOWER(D."ServerConfigurationKey_Name") = LOWER("@ServerConfigurationKey_Name"));
$$;

CREATE PROCEDURE "DemoServerConfigurations_SetConfiguration"("@Server_Name" TEXT, "@ServerConfigurationType_Name" TEXT, "@ServerConfigurationKey_Name" TEXT, "@ServerConfiguration_Configuration" XML)
LANGUAGE sql AS $$
    INSERT INTO "DemoServerConfigurations" ("Server_Name", "ServerConfigurationType_Name", "ServerConfigurationKey_Name", "ServerConfiguration_Configuration")
    VALUES ("@Server_Name", "@ServerConfigurationType_Name", "@ServerConfigurationKey_Name", "@ServerConfiguration_Configuration")
    ON CONFLICT ("Server_Name", "ServerConfigurationType_Name", "ServerConfigurationKey_Name") DO UPDATE
       SET "ServerConfiguration_Configuration" = EXCLUDED."ServerConfiguration_Configuration";
$$;

CREATE PROCEDURE "DemoServerConfigurations_DeleteConfigurations"("@Server_Name" TEXT, "@ServerConfigurationType_Name" TEXT, "@ServerConfigurationKey_Name" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "DemoServerConfigurations"
     WHERE ("@Server_Name" IS NULL OR LOWER("Server_Name") = LOWER("@Server_Name"))
       AND ("@ServerConfigurationType_Name" IS NULL OR LOWER("ServerConfigurationType_Name") = LOWER("@ServerConfigurationType_Name"))
       AND ("@ServerConfigurationKey_Name" IS NULL OR LOWER("ServerConfigurationKey_Name") = LOWER("@ServerConfigurationKey_Name"));
$$;

CREATE PROCEDURE "ServerPackages_CreateOrUpdatePackage"("@Server_Id" INTEGER, "@PackageType_Name" TEXT, "@Package_Name" TEXT, "@Package_Version" TEXT,
                                                        "@CollectedOn_Execution_Id" INTEGER, "@Url_Text" TEXT, "@CollectedFor_ServerRole_Id" INTEGER, "@PackageDetails_Xml" XML)
LANGUAGE sql AS $$
    INSERT INTO "ServerPackages" ("Server_Id", "PackageType_Name", "Package_Name", "Package_Version", "CollectedOn_Execution_Id", "Url_Text", "CollectedFor_ServerRole_Id", "PackageDetails_Xml")
    VALUES ("@Server_Id", "@PackageType_Name", "@Package_Name", COALESCE("@Package_Version", ''), "@CollectedOn_Execution_Id", "@Url_Text",
            (SELECT R."ServerRole_Id" FROM "ServerRoles" R WHERE R."ServerRole_Id" = "@CollectedFor_ServerRole_Id"), "@PackageDetails_Xml")
    ON CONFLICT ("Server_Id", "PackageType_Name", "Package_Name", "Package_Version") DO UPDATE
       SET "CollectedOn_Execution_Id" = EXCLUDED."CollectedOn_Execution_Id",
           "Url_Text" = EXCLUDED."Url_Text",
           "CollectedFor_ServerRole_Id" = EXCLUDED."CollectedFor_ServerRole_Id",
           "PackageDetails_Xml" = EXCLUDED."PackageDetails_Xml";
$$;

CREATE PROCEDURE "ServerPackages_DeletePackages"("@Server_Id" INTEGER, "@PackageType_Name" TEXT, "@Package_Name" TEXT, "@Package_Version" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "ServerPackages"
     WHERE "Server_Id" = "@Server_Id"
       AND ("@PackageType_Name" IS NULL OR LOWER("PackageType_Name") = LOWER("@PackageType_Name"))
       AND ("@Package_Name" IS NULL OR LOWER("Package_Name") = LOWER("@Package_Name"))
       AND ("@Package_Version" IS NULL OR "Package_Version" = "@Package_Version");
$$;

CREATE FUNCTION "ServerPackages_GetPackages"("@Server_Id" INTEGER, "@PackageType_Name" TEXT, "@Package_Name" TEXT, "@Package_Version" TEXT)
RETURNS SETOF "ServerPackages_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerPackages_Extended"
     WHERE ("@Server_Id" IS NULL OR "Server_Id" = "@Server_Id")
       AND ("@PackageType_Name" IS NULL OR LOWER("PackageType_Name") = LOWER("@PackageType_Name"))
       AND ("@Package_Name" IS NULL OR LOWER("Package_Name") = LOWER("@Package_Name"))
       AND ("@Package_Version" IS NULL OR "Package_Version" = "@Package_Version")
     ORDER BY "Server_Name", "PackageType_Name", "Package_Name", "Package_Version";
$$;

-- Replaces the server's containers with the entries, a jsonb array of {Container_Name, Container_Id,
-- Image_Tag_Name, Image_Id, CollectedFor_ServerRole_Id, ContainerDetails_Configuration}.
CREATE PROCEDURE "ServerContainers_RecordConfiguration"("@Server_Id" INTEGER, "@Execution_Id" INTEGER, "@ServerContainerConfigurationEntry_Table" JSONB)
LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM "ServerContainers" WHERE "Server_Id" = "@Server_Id";

    INSERT INTO "ServerContainers" ("Server_Id", "Container_Id", "Container_Name", "Image_Tag_Name", "Image_Id", "CollectedFor_ServerRole_Id",
                                    "CollectedOn_Execution_Id", "ContainerDetails_Configuration")
    SELECT DISTINCT ON (COALESCE(E->>'Container_Id', E->>'Container_Name'))
           "@Server_Id",
           COALESCE(E->>'Container_Id', E->>'Container_Name'),
           E->>'Container_Name',
           E->>'Image_Tag_Name',
           E->>'Image_Id',
           (SELECT R."ServerRole_Id" FROM "ServerRoles" R WHERE R."ServerRole_Id" = (E->>'CollectedFor_ServerRole_Id')::INTEGER),
           "@Execution_Id",
           (E->>'ContainerDetails_Configuration')::XML
      FROM JSONB_ARRAY_ELEMENTS(COALESCE("@ServerContainerConfigurationEntry_Table", '[]'::JSONB)) E
     WHERE COALESCE(E->>'Container_Id', E->>'Container_Name') IS NOT NULL;
END;
$$;

CREATE FUNCTION "ServerContainers_GetContainers"("@Server_Id" INTEGER, "@Container_Name" TEXT) RETURNS SETOF "ServerContainers_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerContainers_Extended"
     WHERE ("@Server_Id" IS NULL OR "Server_Id" = "@Server_Id")
       AND ("@Container_Name" IS NULL OR LOWER("Container_Name") = LOWER("@Container_Name"))
     ORDER BY "Server_Name", "Container_Name";
$$;

-- Environments

CREATE FUNCTION "Environments_CreateOrUpdateEnvironment"("@Environment_Name" TEXT, "@ServerIds_Csv" TEXT, "@Parent_Environment_Id" INTEGER, INOUT "@Environment_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Environment_Id" IS NULL THEN
        INSERT INTO "Environments" ("Environment_Name", "Parent_Environment_Id")
        VALUES ("@Environment_Name", "@Parent_Environment_Id")
        RETURNING "Environment_Id" INTO "@Environment_Id";
    ELSE
        UPDATE "Environments"
           SET "Environment_Name" = COALESCE("@Environment_Name", "Environment_Name"),
               "Parent_Environment_Id" = "@Parent_Environment_Id"
         WHERE "Environment_Id" = "@Environment_Id";
    END IF;

    IF "@ServerIds_Csv" IS NOT NULL THEN
        DELETE FROM "EnvironmentServers"
         WHERE "Environment_Id" = "@Environment_Id"
           AND "Server_Id" NOT IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"));
        INSERT INTO "EnvironmentServers" ("Environment_Id", "Server_Id")
        SELECT "@Environment_Id", S."Server_Id"
          FROM "Servers" S
         WHERE S."Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;
END;
$$;

CREATE PROCEDURE "Environments_DeleteEnvironment"("@Environment_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Environments" WHERE "Environment_Id" = "@Environment_Id";
$$;

CREATE FUNCTION "Environments_GetEnvironment"("@Environment_Id" INTEGER, "@Environment_Name" TEXT) RETURNS SETOF "Environments_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Environments_Extended"
     WHERE ("@Environment_Id" IS NULL AND LOWER("Environment_Name") = LOWER("@Environment_Name"))
        OR "Environment_Id" = "@Environment_Id";
$$;

CREATE FUNCTION "Environments_GetEnvironments"() RETURNS SETOF "Environments_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Environments_Extended" ORDER BY "Environment_Name";
$$;

-- The environments of the server, or of the servers in the role; with neither, all environments.
CREATE FUNCTION "Environments_GetEnvironmentsForContext"("@Server_Id" INTEGER, "@ServerRole_Id" INTEGER) RETURNS SETOF "Environments_Slim"
LANGUAGE sql STABLE AS $$
    SELECT E.*
      FROM "Environments_Slim" E
     WHERE ("@Server_Id" IS NULL AND "@ServerRole_Id" IS NULL)
        OR E."Environment_Id" IN (SELECT ES."Environment_Id"
                                    FROM "EnvironmentServers" ES
                                   WHERE ES."Server_Id" = "@Server_Id"
                                      OR ("@Server_Id" IS NULL
                                          AND ES."Server_Id" IN (SELECT SRS."Server_Id" FROM "ServerRoleServers" SRS WHERE SRS."ServerRole_Id" = "@ServerRole_Id")))
     ORDER BY E."Environment_Name";
$$;

CREATE FUNCTION "EnvironmentServers_GetEnvironmentServers"() RETURNS SETOF "EnvironmentServers"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "EnvironmentServers";
$$;

-- Server roles

CREATE FUNCTION "ServerRoles_CreateOrUpdateServerRole"("@ServerRole_Name" TEXT, "@Description_Text" TEXT, "@Raft_Id" INTEGER, "@ServerIds_Csv" TEXT,
                                                       "@DependsOnServerRoleIds_Csv" TEXT, "@CollectOperations_Csv" TEXT, INOUT "@ServerRole_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@ServerRole_Id" IS NULL THEN
        INSERT INTO "ServerRoles" ("ServerRole_Name", "Description_Text", "Raft_Id", "CollectOperations_Csv")
        VALUES ("@ServerRole_Name", "@Description_Text", "@Raft_Id", "@CollectOperations_Csv")
        RETURNING "ServerRole_Id" INTO "@ServerRole_Id";
    ELSE
        UPDATE "ServerRoles"
           SET "ServerRole_Name" = COALESCE("@ServerRole_Name", "ServerRole_Name"),
               "Description_Text" = COALESCE("@Description_Text", "Description_Text"),
               "Raft_Id" = COALESCE("@Raft_Id", "Raft_Id"),
               "CollectOperations_Csv" = COALESCE("@CollectOperations_Csv", "CollectOperations_Csv")
         WHERE "ServerRole_Id" = "@ServerRole_Id";
    END IF;

    IF "@ServerIds_Csv" IS NOT NULL THEN
        DELETE FROM "ServerRoleServers"
         WHERE "ServerRole_Id" = "@ServerRole_Id"
           AND "Server_Id" NOT IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"));
        INSERT INTO "ServerRoleServers" ("ServerRole_Id", "Server_Id")
        SELECT "@ServerRole_Id", S."Server_Id"
          FROM "Servers" S
         WHERE S."Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;

    IF "@DependsOnServerRoleIds_Csv" IS NOT NULL THEN
        DELETE FROM "ServerRoleDependencies" WHERE "ServerRole_Id" = "@ServerRole_Id";
        INSERT INTO "ServerRoleDependencies" ("ServerRole_Id", "DependsOn_ServerRole_Id")
        SELECT "@ServerRole_Id", R."ServerRole_Id"
          FROM "ServerRoles" R
         WHERE R."ServerRole_Id" IN (SELECT "Csv_ToIntegers"("@DependsOnServerRoleIds_Csv"))
           AND R."ServerRole_Id" <> "@ServerRole_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "ServerRoles_DeleteServerRole"("@ServerRole_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "ServerRoles" WHERE "ServerRole_Id" = "@ServerRole_Id";
$$;

CREATE FUNCTION "ServerRoles_GetAllServerRoleServers"() RETURNS SETOF "ServerRoleServers_Slim"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerRoleServers_Slim";
$$;

CREATE FUNCTION "ServerRoles_GetServerRole"("@ServerRole_Id" INTEGER, "@ServerRole_Name" TEXT) RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerRoles_Extended"
     WHERE ("@ServerRole_Id" IS NULL AND LOWER("ServerRole_Name") = LOWER("@ServerRole_Name"))
        OR "ServerRole_Id" = "@ServerRole_Id";
$$;

CREATE FUNCTION "ServerRoles_GetServerRoleDependencies"("@ServerRole_Id" INTEGER) RETURNS SETOF "ServerRoleDependencies_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerRoleDependencies_Extended"
     WHERE "@ServerRole_Id" IS NULL OR "ServerRole_Id" = "@ServerRole_Id"
     ORDER BY "ServerRole_Name", "DependsOn_ServerRole_Name";
$$;

CREATE FUNCTION "ServerRoles_GetServerRoleServers"("@ServerRoleIds_Csv" TEXT) RETURNS SETOF "Servers_Extended"
LANGUAGE sql STABLE AS $$
    SELECT S.*
      FROM "Servers_Extended" S
     WHERE S."Server_Id" IN (SELECT SRS."Server_Id"
                               FROM "ServerRoleServers" SRS
                              WHERE SRS."ServerRole_Id" IN (SELECT "Csv_ToIntegers"("@ServerRoleIds_Csv")))
     ORDER BY S."Server_Name";
$$;

CREATE FUNCTION "ServerRoles_GetServerRoles"() RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerRoles_Extended" ORDER BY "ServerRole_Name";
$$;

CREATE FUNCTION "ServerRoles_GetServerRolesSlim"() RETURNS SETOF "ServerRoles_Slim"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ServerRoles_Slim" ORDER BY "ServerRole_Name";
$$;

-- Each role paired with each environment that one of its servers is in.
CREATE FUNCTION "ServerRoles_GetServerRolesEnvironments"("@Environment_Id" INTEGER, "@ServerRole_Id" INTEGER)
RETURNS TABLE ("Environment_Id" INTEGER, "Environment_Name" VARCHAR, "ServerRole_Id" INTEGER, "ServerRole_Name" VARCHAR)
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT E."Environment_Id", E."Environment_Name", R."ServerRole_Id", R."ServerRole_Name"
      FROM "ServerRoleServers" SRS
     INNER JOIN "EnvironmentServers" ES ON ES."Server_Id" = SRS."Server_Id"
     INNER JOIN "Environments" E ON E."Environment_Id" = ES."Environment_Id"
     INNER JOIN "ServerRoles" R ON R."ServerRole_Id" = SRS."ServerRole_Id"
     WHERE ("@Environment_Id" IS NULL OR E."Environment_Id" = "@Environment_Id")
       AND ("@ServerRole_Id" IS NULL OR R."ServerRole_Id" = "@ServerRole_Id")
     ORDER BY R."ServerRole_Name", E."Environment_Name";
$$;

-- Roles that have a server in the environment; all roles when no environment is given.
CREATE FUNCTION "ServerRoles_SearchServerRoles"("@Environment_Id" INTEGER) RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE AS $$
    SELECT R.*
      FROM "ServerRoles_Extended" R
     WHERE "@Environment_Id" IS NULL
        OR R."ServerRole_Id" IN (SELECT SRS."ServerRole_Id"
                                   FROM "ServerRoleServers" SRS
                                  INNER JOIN "EnvironmentServers" ES ON ES."Server_Id" = SRS."Server_Id"
                                  WHERE ES."Environment_Id" = "@Environment_Id")
     ORDER BY R."ServerRole_Name";
$$;

-- Variables (a variable has at most one of server, environment and role; none means a system variable)

CREATE FUNCTION "Variables_CreateOrUpdateVariable"("@Variable_Name" TEXT, "@ValueType_Code" TEXT, "@Variable_Value" BYTEA, "@Server_Id" INTEGER, "@Environment_Id" INTEGER,
                                                   "@ServerRole_Id" INTEGER, "@Sensitive_Indicator" BOOLEAN, "@EvaluateVariables_Indicator" BOOLEAN, INOUT "@Variable_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Variable_Id" IS NULL THEN
        SELECT "Variable_Id" INTO "@Variable_Id"
          FROM "Variables"
         WHERE LOWER("Variable_Name") = LOWER("@Variable_Name")
           AND "Server_Id" IS NOT DISTINCT FROM "@Server_Id"
           AND "Environment_Id" IS NOT DISTINCT FROM "@Environment_Id"
           AND "ServerRole_Id" IS NOT DISTINCT FROM "@ServerRole_Id";
    END IF;

    IF "@Variable_Id" IS NULL THEN
        INSERT INTO "Variables" ("Variable_Name", "ValueType_Code", "Variable_Value", "Server_Id", "Environment_Id", "ServerRole_Id", "Sensitive_Indicator", "EvaluateVariables_Indicator")
        VALUES ("@Variable_Name", COALESCE("@ValueType_Code", 'S'), "@Variable_Value", "@Server_Id", "@Environment_Id", "@ServerRole_Id",
                COALESCE("@Sensitive_Indicator", FALSE), COALESCE("@EvaluateVariables_Indicator", FALSE))
        RETURNING "Variable_Id" INTO "@Variable_Id";
    ELSE
        UPDATE "Variables"
           SET "Variable_Name" = COALESCE("@Variable_Name", "Variable_Name"),
               "ValueType_Code" = COALESCE("@ValueType_Code", "ValueType_Code"),
               "Variable_Value" = "@Variable_Value",
               "Server_Id" = "@Server_Id",
               "Environment_Id" = "@Environment_Id",
               "ServerRole_Id" = "@ServerRole_Id",
               "Sensitive_Indicator" = COALESCE("@Sensitive_Indicator", "Sensitive_Indicator"),
               "EvaluateVariables_Indicator" = COALESCE("@EvaluateVariables_Indicator", "EvaluateVariables_Indicator")
         WHERE "Variable_Id" = "@Variable_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "Variables_DeleteVariable"("@Variable_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Variables" WHERE "Variable_Id" = "@Variable_Id";
$$;

CREATE FUNCTION "Variables_GetVariable"("@Variable_Id" INTEGER) RETURNS SETOF "Variables"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Variables" WHERE "Variable_Id" = "@Variable_Id";
$$;

CREATE FUNCTION "Variables_GetVariables"() RETURNS SETOF "Variables"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Variables" ORDER BY "Variable_Name", "Variable_Id";
$$;

CREATE FUNCTION "Variables_GetVariablesForScope"("@Server_Id" INTEGER, "@Environment_Id" INTEGER, "@ServerRole_Id" INTEGER) RETURNS SETOF "Variables"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Variables"
     WHERE "Server_Id" IS NOT DISTINCT FROM "@Server_Id"
       AND "Environment_Id" IS NOT DISTINCT FROM "@Environment_Id"
       AND "ServerRole_Id" IS NOT DISTINCT FROM "@ServerRole_Id"
     ORDER BY "Variable_Name";
$$;

-- Variables visible from a server/environment/role context; with ExpandRolesAndEnvironments also
-- those of the server's roles and environments and of the environments' ancestors, and with
-- IncludeSystemVariables also the unscoped ones.
CREATE FUNCTION "Variables_GetVariablesAccessibleFromScope"("@Server_Id" INTEGER, "@Environment_Id" INTEGER, "@ServerRole_Id" INTEGER, "@Variable_Name" TEXT,
                                                            "@ExpandRolesAndEnvironments_Indicator" BOOLEAN, "@IncludeSystemVariables_Indicator" BOOLEAN)
RETURNS SETOF "Variables"
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE
    Expand AS (SELECT COALESCE("@ExpandRolesAndEnvironments_Indicator", FALSE) AS "Yes"),
    ScopeEnvironments AS
    (
        SELECT "@Environment_Id" AS "Environment_Id" WHERE "@Environment_Id" IS NOT NULL
        UNION
        SELECT ES."Environment_Id" FROM "EnvironmentServers" ES, Expand WHERE Expand."Yes" AND ES."Server_Id" = "@Server_Id"
        UNION
        SELECT E."Parent_Environment_Id"
          FROM "Environments" E
         INNER JOIN ScopeEnvironments SE ON SE."Environment_Id" = E."Environment_Id"
         WHERE E."Parent_Environment_Id" IS NOT NULL
           AND (SELECT "Yes" FROM Expand)
    ),
    ScopeRoles AS
    (
        SELECT "@ServerRole_Id" AS "ServerRole_Id" WHERE "@ServerRole_Id" IS NOT NULL
        UNION
        SELECT SRS."ServerRole_Id" FROM "ServerRoleServers" SRS, Expand WHERE Expand."Yes" AND SRS."Server_Id" = "@Server_Id"
    )
    SELECT V.*
      FROM "Variables" V
     WHERE ("@Variable_Name" IS NULL OR LOWER(V."Variable_Name") = LOWER("@Variable_Name"))
       AND ((V."Server_Id" IS NOT NULL AND V."Server_Id" = "@Server_Id")
            OR V."Environment_Id" IN (SELECT "Environment_Id" FROM ScopeEnvironments)
            OR V."ServerRole_Id" IN (SELECT "ServerRole_Id" FROM ScopeRoles)
            OR (COALESCE("@IncludeSystemVariables_Indicator", FALSE)
                AND V."Server_Id" IS NULL AND V."Environment_Id" IS NULL AND V."ServerRole_Id" IS NULL))
     ORDER BY V."Variable_Name", V."Variable_Id";
$$;
