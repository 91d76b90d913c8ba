-- Api (import, migration, readiness and settings):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- company_feature_override: Api/Garage/GarageInsuranceApi.4.cs.
CREATE TABLE IF NOT EXISTS company_feature_override (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  feature_key text,
  value jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_company_feature_override_key ON company_feature_override (company_id, feature_key);

-- import_batch: Api/ImportApi.cs.
CREATE TABLE IF NOT EXISTS import_batch (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  started_at timestamptz,
  status text,
  created_count integer DEFAULT 0,
  updated_count integer DEFAULT 0,
  entity text,
  file_hash text,
  source text,
  mode text,
  file_name text,
  row_count integer,
  unchanged_count integer DEFAULT 0,
  rejected_count integer DEFAULT 0,
  finished_at timestamptz,
  rolled_back_at timestamptz,
  rolled_back_by uuid,
  summary jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- import_batch_row: Api/ImportApi.cs.
CREATE TABLE IF NOT EXISTS import_batch_row (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  batch_id uuid,
  line_no integer,
  row_key text,
  action text,
  entity_id uuid,
  before_values jsonb,
  message text,
  undone_at timestamptz,
  undo_note text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_import_batch_row_batch_id_line_no ON import_batch_row (batch_id, line_no) WHERE NOT is_deleted;

-- legacy_archive: Api/MigrationApi.3.cs.
CREATE TABLE IF NOT EXISTS legacy_archive (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  source_system text,
  source_table text,
  source_key text,
  payload jsonb,
  search_text text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_legacy_archive_company_id_source_system_source_table_source_key ON legacy_archive (company_id, source_system, source_table, source_key) WHERE NOT is_deleted;

-- legacy_map: Api/MigrationApi.4.cs, Api/MigrationApi.cs, Api/MigrationApi.3.cs.
CREATE TABLE IF NOT EXISTS legacy_map (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  source_id text,
  status text,
  entity_type text,
  entity_id uuid,
  content_hash text,
  source_system text,
  source_table text,
  batch_ref text,
  message text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_legacy_map_company_id_source_system_source_table_source_id ON legacy_map (company_id, source_system, source_table, source_id) WHERE NOT is_deleted;

-- migration_exception: Api/MigrationApi.cs, Api/MigrationApi.3.cs, Api/MigrationApi.7.cs.
CREATE TABLE IF NOT EXISTS migration_exception (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  source_system text,
  source_table text,
  source_id text,
  status text,
  note text,
  posted_doc_id uuid,
  resolved_at timestamptz,
  resolved_by uuid,
  batch_ref text,
  doc_type text,
  source_date date,
  source_number text,
  party_name text,
  amount numeric DEFAULT 0,
  reason_code text,
  reason_text text,
  original_payload jsonb,
  proposed_fix jsonb,
  last_error text,
  attempt_count integer,
  corrected_payload jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- project_readiness_item: Api/ProjectReadinessApi.2.cs, Api/ProjectReadinessApi.cs, Api/ProjectReadinessApi.3.cs.
CREATE TABLE IF NOT EXISTS project_readiness_item (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_key text,
  lane text,
  module text,
  section text,
  label text,
  route text,
  layer text,
  status text,
  priority integer,
  acceptance text,
  next_action text,
  owner text,
  notes text,
  verified_at timestamptz,
  verified_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_project_readiness_item_company_id_item_key ON project_readiness_item (company_id, item_key);
