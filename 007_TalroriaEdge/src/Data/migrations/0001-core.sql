-- Core schema of the Edge start: companies, branches, accounts, roles and their grants,
-- settings, the permission catalogues, audit and error logs, seat leases, sign-in factors, backup
-- runs. Shared tables are written IF NOT EXISTS; later scripts add their own columns with
-- ALTER TABLE ... ADD COLUMN IF NOT EXISTS.

CREATE SEQUENCE IF NOT EXISTS talroria_row_version_seq;

-- Every update stamps updated_at and takes a fresh row_version (the permission resolver's cache
-- key reads count:max(row_version)).
CREATE OR REPLACE FUNCTION talroria_touch_row() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  NEW.updated_at := now();
  NEW.row_version := nextval('talroria_row_version_seq');
  RETURN NEW;
END $$;

CREATE TABLE IF NOT EXISTS company (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  code text NOT NULL,
  name text NOT NULL,
  trn text,
  base_currency text NOT NULL DEFAULT 'AED',
  phone text,
  email text,
  address text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_company_code ON company (code);

CREATE TABLE IF NOT EXISTS branch (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL REFERENCES company(id),
  code text NOT NULL,
  name text NOT NULL,
  phone text,
  address text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_branch_company_code ON branch (company_id, code);

CREATE TABLE IF NOT EXISTS app_user (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  username text NOT NULL,
  full_name text,
  email text,
  password_hash text NOT NULL,
  pos_pin_hash text,
  approval_pin_hash text,
  is_active boolean NOT NULL DEFAULT true,
  is_locked boolean NOT NULL DEFAULT false,
  failed_logins integer NOT NULL DEFAULT 0,
  locked_until timestamptz,
  last_login_at timestamptz,
  password_changed_at timestamptz NOT NULL DEFAULT now(),
  can_see_cost boolean NOT NULL DEFAULT false,
  can_edit_price boolean NOT NULL DEFAULT false,
  max_discount_pct numeric,
  credit_override boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_app_user_username ON app_user (username);

-- Passwords once used (PasswordRules.ReuseProblemAsync reads them back).
CREATE TABLE IF NOT EXISTS password_history (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  password_hash text NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX IF NOT EXISTS ix_password_history_user ON password_history (user_id, created_at DESC);

-- A changed password restarts its age and joins the history; the first-run placeholder does not.
CREATE OR REPLACE FUNCTION talroria_app_user_password_age() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP = 'INSERT' OR NEW.password_hash IS DISTINCT FROM OLD.password_hash THEN
    NEW.password_changed_at := now();
  END IF;
  RETURN NEW;
END $$;

CREATE OR REPLACE FUNCTION talroria_app_user_password_history() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF (TG_OP = 'INSERT' OR NEW.password_hash IS DISTINCT FROM OLD.password_hash)
     AND NEW.password_hash <> '$argon2id$v=19$m=65536,t=3,p=1$ZGV2c2FsdA$ZGV2aGFzaA' THEN
    INSERT INTO password_history (user_id, password_hash) VALUES (NEW.id, NEW.password_hash);
  END IF;
  RETURN NULL;
END $$;

CREATE TABLE IF NOT EXISTS role (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  name text NOT NULL,
  description text,
  is_system boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_role_name ON role (name) WHERE NOT is_deleted;

CREATE TABLE IF NOT EXISTS user_role (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  role_id uuid NOT NULL REFERENCES role(id),
  company_id uuid NOT NULL REFERENCES company(id),
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq'),
  UNIQUE (user_id, role_id, company_id)
);

CREATE TABLE IF NOT EXISTS role_permission (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  role_id uuid NOT NULL REFERENCES role(id),
  perm_key text NOT NULL,
  allowed boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq'),
  UNIQUE (role_id, perm_key)
);

CREATE TABLE IF NOT EXISTS role_report_access (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  role_id uuid NOT NULL REFERENCES role(id),
  report_key text NOT NULL,
  allowed boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq'),
  UNIQUE (role_id, report_key)
);

CREATE TABLE IF NOT EXISTS role_object_permission (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  role_id uuid NOT NULL REFERENCES role(id),
  object_key text NOT NULL,
  action text NOT NULL,
  effect text NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq'),
  UNIQUE (role_id, object_key, action)
);

CREATE TABLE IF NOT EXISTS user_object_permission (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  object_key text NOT NULL,
  action text NOT NULL,
  effect text NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq'),
  UNIQUE (user_id, object_key, action)
);

CREATE TABLE IF NOT EXISTS user_branch (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  branch_id uuid NOT NULL REFERENCES branch(id),
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  UNIQUE (user_id, branch_id)
);

-- One value per company and key; company_id NULL holds the install-wide rows (auth policy,
-- refresh sessions, licence anchor), so NULLs count as equal for the upserts.
CREATE TABLE IF NOT EXISTS app_setting (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid REFERENCES company(id),
  key text NOT NULL,
  value jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  CONSTRAINT ux_app_setting_company_key UNIQUE NULLS NOT DISTINCT (company_id, key)
);
CREATE INDEX IF NOT EXISTS ix_app_setting_key ON app_setting (key text_pattern_ops);

CREATE TABLE IF NOT EXISTS perm_catalog (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  perm_key text NOT NULL UNIQUE,
  module text NOT NULL,
  action text NOT NULL,
  label text NOT NULL,
  sort_order integer NOT NULL DEFAULT 0,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS perm_object (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  object_key text NOT NULL UNIQUE,
  parent_key text,
  module text,
  kind text NOT NULL,
  label text NOT NULL,
  doc_type text,
  sort_order integer NOT NULL DEFAULT 0,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS perm_object_action (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  object_key text NOT NULL,
  action text NOT NULL,
  label text NOT NULL,
  inherits_action text,
  legacy_key text,
  is_special boolean NOT NULL DEFAULT false,
  risk text,
  enforcement text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  UNIQUE (object_key, action)
);

CREATE TABLE IF NOT EXISTS access_policy (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid REFERENCES company(id),
  subject_kind text NOT NULL,
  subject_id uuid NOT NULL,
  require_two_factor boolean NOT NULL DEFAULT false,
  allowed_networks text[] NOT NULL DEFAULT '{}',
  allowed_clients text[] NOT NULL DEFAULT '{}',
  allowed_terminals text[] NOT NULL DEFAULT '{}',
  session_minutes integer,
  max_sessions integer,
  note text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS data_scope_rule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid REFERENCES company(id),
  subject_kind text NOT NULL,
  subject_id uuid NOT NULL,
  dimension text NOT NULL,
  value_ids uuid[] NOT NULL DEFAULT '{}',
  value_text text[] NOT NULL DEFAULT '{}',
  max_amount numeric,
  applies_to text NOT NULL DEFAULT 'BOTH',
  note text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS field_access_rule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid REFERENCES company(id),
  subject_kind text NOT NULL,
  subject_id uuid NOT NULL,
  field_key text NOT NULL,
  access text NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS permission_change_log (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  actor_id uuid,
  actor_name text,
  change_kind text NOT NULL,
  subject_kind text,
  subject_id uuid,
  subject_name text,
  summary text,
  before_state jsonb,
  after_state jsonb,
  ip_address text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS approval_limit (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL REFERENCES company(id),
  role_id uuid NOT NULL REFERENCES role(id),
  doc_type text,
  max_amount numeric NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS audit_log (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  user_id uuid,
  event text NOT NULL,
  entity text,
  entity_id uuid,
  data jsonb NOT NULL DEFAULT '{}',
  occurred_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE INDEX IF NOT EXISTS ix_audit_log_company_time ON audit_log (company_id, occurred_at DESC);

CREATE TABLE IF NOT EXISTS error_log (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  user_id uuid,
  trace_id text,
  http_method text,
  path text,
  status_code integer,
  kind text NOT NULL,
  exception_type text,
  message text,
  stack_trace text,
  occurred_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false,
  updated_by uuid
);
CREATE INDEX IF NOT EXISTS ix_error_log_time ON error_log (occurred_at DESC);

CREATE TABLE IF NOT EXISTS device (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  fingerprint text NOT NULL UNIQUE,
  kind text NOT NULL,
  name text NOT NULL,
  last_seen timestamptz,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS seat_lease (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  device_id uuid NOT NULL REFERENCES device(id),
  kind text NOT NULL,
  acquired_at timestamptz NOT NULL DEFAULT now(),
  heartbeat_at timestamptz NOT NULL DEFAULT now(),
  released_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false
);
CREATE INDEX IF NOT EXISTS ix_seat_lease_live ON seat_lease (kind) WHERE released_at IS NULL AND NOT is_deleted;

CREATE TABLE IF NOT EXISTS user_two_factor (
  user_id uuid PRIMARY KEY REFERENCES app_user(id),
  secret_enc text,
  pending_enc text,
  enabled boolean NOT NULL DEFAULT false,
  enrolled_at timestamptz,
  last_step bigint NOT NULL DEFAULT 0,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS user_recovery_code (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  user_id uuid NOT NULL REFERENCES app_user(id),
  code_hash text NOT NULL,
  used_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

CREATE TABLE IF NOT EXISTS license_cache (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  license_id text NOT NULL,
  payload jsonb,
  loaded_at timestamptz NOT NULL DEFAULT now(),
  is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS backup_run (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  trigger text NOT NULL,
  status text NOT NULL,
  gfs_class text NOT NULL DEFAULT 'DAILY',
  target_id text,
  target_kind text,
  target_path text,
  file_name text,
  size_bytes bigint,
  sha256 text,
  artifact_state text NOT NULL DEFAULT 'PRESENT',
  started_at timestamptz NOT NULL DEFAULT now(),
  finished_at timestamptz,
  error_code text,
  error_detail text,
  restore_verified_at timestamptz,
  restore_verify_detail jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- Documents are the domain's table (0100+, which adds its columns); first-run setup already asks
-- whether any job card exists.
CREATE TABLE IF NOT EXISTS doc (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid NOT NULL REFERENCES company(id),
  doc_type text NOT NULL,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

DO $$
DECLARE t text;
BEGIN
  FOREACH t IN ARRAY ARRAY['company','branch','app_user','role','user_role','role_permission','role_report_access',
                           'role_object_permission','user_object_permission']
  LOOP
    EXECUTE format('DROP TRIGGER IF EXISTS trg_%1$s_touch ON %1$I', t);
    EXECUTE format('CREATE TRIGGER trg_%1$s_touch BEFORE UPDATE ON %1$I FOR EACH ROW EXECUTE FUNCTION talroria_touch_row()', t);
  END LOOP;
END $$;

DROP TRIGGER IF EXISTS trg_app_user_password_age ON app_user;
CREATE TRIGGER trg_app_user_password_age BEFORE INSERT OR UPDATE OF password_hash ON app_user
  FOR EACH ROW EXECUTE FUNCTION talroria_app_user_password_age();
DROP TRIGGER IF EXISTS trg_app_user_password_history ON app_user;
CREATE TRIGGER trg_app_user_password_history AFTER INSERT OR UPDATE OF password_hash ON app_user
  FOR EACH ROW EXECUTE FUNCTION talroria_app_user_password_history();
