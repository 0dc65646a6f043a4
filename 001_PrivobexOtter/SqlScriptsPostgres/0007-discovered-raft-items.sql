-- Items that raft analysis found, with the name of their raft, as the plan editor lists them.

CREATE VIEW "DiscoveredRaftItems_Extended" AS
SELECT D."Raft_Id",
       R."Raft_Name",
       D."RaftItemType_Code",
       D."RaftItem_Name",
       D."DisplayName_Text",
       D."Description_Text"
  FROM "DiscoveredRaftItems" D
 INNER JOIN "Rafts" R ON R."Raft_Id" = D."Raft_Id";

CREATE FUNCTION "Rafts_GetDiscoveredItems"() RETURNS SETOF "DiscoveredRaftItems_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "DiscoveredRaftItems_Extended" ORDER BY "Raft_Name", "RaftItemType_Code", "RaftItem_Name";
$$;
