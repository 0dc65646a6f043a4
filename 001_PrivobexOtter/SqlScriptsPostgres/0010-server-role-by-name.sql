-- Creating a server role under a name that exists updates that role: the onboarding's demo roles are upserted by
-- name (OnboardingUtil.CreateDemoRolesAsync), and /demo "recreates" them while they exist.

CREATE OR REPLACE FUNCTION "ServerRoles_CreateOrUpdateServerRole"("@ServerRole_Name" TEXT, "@Description_Text" TEXT, "@Raft_Id" INTEGER, "@ServerIds_Csv" TEXT,
                                                                  "@DependsOnServerRoleIds_Csv" TEXT, "@CollectOperations_Csv" TEXT, INOUT "@ServerRole_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@ServerRole_Id" IS NULL THEN
        SELECT "ServerRole_Id" INTO "@ServerRole_Id" FROM "ServerRoles" WHERE "ServerRole_Name" = "@ServerRole_Name";
    END IF;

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

        IF EXISTS (WITH RECURSIVE D ("ServerRole_Id") AS (
                       SELECT "DependsOn_ServerRole_Id" FROM "ServerRoleDependencies" WHERE "ServerRole_Id" = "@ServerRole_Id"
                       UNION
                       SELECT SRD."DependsOn_ServerRole_Id" FROM "ServerRoleDependencies" SRD INNER JOIN D ON SRD."ServerRole_Id" = D."ServerRole_Id")
                   SELECT 1 FROM D WHERE D."ServerRole_Id" = "@ServerRole_Id") THEN
            RAISE EXCEPTION 'Circular dependency: server role % would depend on itself.', "@ServerRole_Id";
        END IF;
    END IF;
END;
$$;
