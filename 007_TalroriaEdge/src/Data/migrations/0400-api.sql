-- Api (sync): tables the sync handlers (Api/SyncApi.cs) read and write and no earlier migration
-- creates; columns are the ones their SQL names. DataResetApi also counts sync_device rows.
-- One registered branch/mobile device and how far it has pulled the change feed.
CREATE TABLE IF NOT EXISTS sync_device (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL,
  device_key text NOT NULL,
  display_name text,
  platform text,
  last_pull_version bigint NOT NULL DEFAULT 0,
  last_seen_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  UNIQUE (company_id, device_key)
);

-- One offline-originated write a device reported, keyed by its idempotency key.
CREATE TABLE IF NOT EXISTS sync_outbox_receipt (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL,
  device_key text NOT NULL,
  idempotency_key text NOT NULL,
  endpoint text NOT NULL,
  status text NOT NULL,
  result_entity text NOT NULL DEFAULT '',
  result_entity_id uuid,
  payload_hash text NOT NULL DEFAULT '',
  completed_at timestamptz,
  attempt_count integer NOT NULL DEFAULT 0,
  last_attempt_at timestamptz,
  next_retry_at timestamptz,
  last_error text NOT NULL DEFAULT '',
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  UNIQUE (company_id, idempotency_key)
);

-- Two versions of one row that met during sync; winner/loser are the rows as JSON.
CREATE TABLE IF NOT EXISTS sync_conflict (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  table_name text NOT NULL,
  row_id uuid NOT NULL,
  winner jsonb,
  loser jsonb,
  resolved boolean NOT NULL DEFAULT false,
  resolved_by uuid,
  resolved_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- The change feed the devices pull (SyncApi.ChangesAsync reads it in id order).
CREATE TABLE IF NOT EXISTS change_log (
  id bigserial PRIMARY KEY,
  table_name text NOT NULL,
  row_id text NOT NULL,
  op text NOT NULL,
  at timestamptz NOT NULL DEFAULT now()
);

-- Field (van) sales, Api/VanApi.cs: the session, the command log the device's offline writes are
-- replayed into, the day's settlement, and the block columns VanApi reads (session_id, row_version).
CREATE TABLE IF NOT EXISTS van_session (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL,
  branch_id uuid,
  device_key text NOT NULL,
  salesman_user_id uuid NOT NULL,
  van_warehouse_id uuid NOT NULL,
  status text NOT NULL DEFAULT 'OPEN',
  opening_cash numeric NOT NULL DEFAULT 0,
  opened_at timestamptz NOT NULL DEFAULT now(),
  closed_at timestamptz,
  commands_received integer NOT NULL DEFAULT 0,
  last_sync_at timestamptz,
  pack_version bigint,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS van_command_log (
  command_id uuid PRIMARY KEY,
  company_id uuid NOT NULL,
  session_id uuid NOT NULL,
  seq integer NOT NULL,
  type text NOT NULL,
  status text NOT NULL,
  doc_id uuid,
  doc_no text,
  error_code text,
  error_message text,
  payload_hash text,
  business_timestamp timestamptz,
  received_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS van_settlement (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL,
  session_id uuid NOT NULL UNIQUE,
  opening_cash numeric NOT NULL DEFAULT 0,
  cash_movement numeric NOT NULL DEFAULT 0,
  expected_cash numeric NOT NULL DEFAULT 0,
  counted_cash numeric NOT NULL DEFAULT 0,
  variance numeric NOT NULL DEFAULT 0,
  credit_sales numeric NOT NULL DEFAULT 0,
  sales_count integer NOT NULL DEFAULT 0,
  rejected_count integer NOT NULL DEFAULT 0,
  variance_doc_id uuid,
  settled_by uuid,
  settled_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS session_id uuid;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE van_number_block ALTER COLUMN status SET DEFAULT 'ACTIVE';
