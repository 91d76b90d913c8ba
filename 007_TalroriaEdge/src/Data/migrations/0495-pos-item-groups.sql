-- POS and items: the two item-group tree functions the item list and the master pickers call
-- (Api/ItemsApi.cs, Api/ItemsApi.5.cs) and no migration declared. The tree walk is the pickers' own: up the
-- parent chain through live groups, at most 16 levels; names joined with ' › ' from the root down.

-- A group shows on the till only when it and every live ancestor show in POS; an unknown id shows.
CREATE OR REPLACE FUNCTION talroria_item_group_pos_visible(group_id uuid) RETURNS boolean
LANGUAGE sql STABLE AS $$
  WITH RECURSIVE up AS (
    SELECT g.id, g.parent_id, g.show_in_pos, 0 AS d FROM item_group g WHERE g.id = group_id
    UNION ALL
    SELECT p.id, p.parent_id, p.show_in_pos, up.d + 1
    FROM item_group p JOIN up ON p.id = up.parent_id
    WHERE NOT p.is_deleted AND up.d < 16
  )
  SELECT COALESCE(bool_and(show_in_pos), true) FROM up
$$;

-- The group's path from its root, e.g. 'Parts › Filters › Oil'; null for an unknown id.
CREATE OR REPLACE FUNCTION talroria_item_group_path(group_id uuid) RETURNS text
LANGUAGE sql STABLE AS $$
  WITH RECURSIVE up AS (
    SELECT g.id, g.parent_id, g.name::text AS name, 0 AS d FROM item_group g WHERE g.id = group_id
    UNION ALL
    SELECT p.id, p.parent_id, p.name::text, up.d + 1
    FROM item_group p JOIN up ON p.id = up.parent_id
    WHERE NOT p.is_deleted AND up.d < 16
  )
  SELECT string_agg(name, ' › ' ORDER BY d DESC) FROM up
$$;

-- The master pickers (ItemsApi.MasterOptionsAsync, an interpolated SELECT over item_group / item_brand /
-- item_category) read row_version, kept the way the other masters keep it, and the brand's Arabic name.
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE item_category ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS name_ar text;

-- Item and master create (Api/MasterCodes.EnsureRulesAsync: ON CONFLICT (company_id, master_type)) need the rule
-- key unique; item.track_expiry is a flag everywhere it is read and written (ItemsApi inserts a bool,
-- ManagementOpsApi filters `AND i.track_expiry`), so a date column left by an earlier step becomes a boolean.
CREATE UNIQUE INDEX IF NOT EXISTS ux_master_code_rule_company_type ON master_code_rule (company_id, master_type);
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'item' AND column_name = 'track_expiry') = 'date' THEN
    ALTER TABLE item ALTER COLUMN track_expiry TYPE boolean USING track_expiry IS NOT NULL;
    ALTER TABLE item ALTER COLUMN track_expiry SET DEFAULT false;
    UPDATE item SET track_expiry = false WHERE track_expiry IS NULL;
    ALTER TABLE item ALTER COLUMN track_expiry SET NOT NULL;
  END IF;
END $$;

-- Discount rules (Api/DiscountRulesApi.cs): the value is a number (checked 0-100 for PERCENT, written as @Value decimal)
-- and the days are a smallint array (written @Days::smallint[], read to_json(days_of_week)); a jsonb value or a text
-- days column left by an earlier step takes those types.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'discount_rule' AND column_name = 'value') = 'jsonb' THEN
    ALTER TABLE discount_rule ALTER COLUMN value TYPE numeric
      USING CASE WHEN jsonb_typeof(value) = 'number' THEN (value #>> '{}')::numeric END;
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'discount_rule' AND column_name = 'days_of_week') = 'text' THEN
    ALTER TABLE discount_rule ALTER COLUMN days_of_week TYPE smallint[]
      USING CASE WHEN days_of_week ~ '^\{[0-9,]*\}$' THEN days_of_week::smallint[] END;
  END IF;
END $$;
