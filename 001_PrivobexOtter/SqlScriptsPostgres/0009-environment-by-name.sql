-- Creating an environment under a name that exists updates that environment: the onboarding's demo servers ask for
-- "Testing" and "Production" once per server, from a list read before the first was created.

CREATE OR REPLACE FUNCTION "Environments_CreateOrUpdateEnvironment"("@Environment_Name" TEXT, "@ServerIds_Csv" TEXT, "@Parent_Environment_Id" INTEGER, INOUT "@Environment_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Environment_Id" IS NULL THEN
        SELECT "Environment_Id" INTO "@Environment_Id" FROM "Environments" WHERE "Environment_Name" = "@Environment_Name";
    END IF;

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
