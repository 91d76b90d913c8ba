-- Api (POS, day end, labels and discounts):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- business_day_close: Api/BusinessDayEndApi.cs.
CREATE TABLE IF NOT EXISTS business_day_close (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  closed_by uuid,
  close_date date,
  status text,
  closed_at timestamptz,
  notes text,
  books_locked boolean NOT NULL DEFAULT false,
  reopened_at timestamptz,
  reopen_reason text,
  summary jsonb,
  checks jsonb,
  previous_lock text,
  reopened_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- day_close: Api/DayEndApi.cs, Api/ProjectReadinessApi.4.cs, Api/BusinessDayEndApi.cs.
CREATE TABLE IF NOT EXISTS day_close (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  branch_id uuid,
  close_date date,
  reopened_at timestamptz,
  closed_at timestamptz,
  locked boolean NOT NULL DEFAULT false,
  cash_counted numeric DEFAULT 0,
  expected_cash numeric DEFAULT 0,
  variance numeric DEFAULT 0,
  dbs_snapshot jsonb,
  closed_by uuid,
  reopen_reason text,
  reopened_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- discount_rule: Api/DiscountRulesApi.2.cs, Api/DiscountRulesApi.cs, Api/ManagementSalesApi.3.cs.
CREATE TABLE IF NOT EXISTS discount_rule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  is_active boolean NOT NULL DEFAULT true,
  rule_type text,
  value jsonb,
  coupon_code text,
  scopes jsonb,
  slabs jsonb,
  bogo jsonb,
  date_from date,
  date_to date,
  days_of_week text,
  time_from time,
  time_to time,
  max_cap_pct numeric DEFAULT 0,
  combinable boolean NOT NULL DEFAULT false,
  priority integer,
  requires_approval boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- label_cost_cipher: Api/LabelCipherApi.cs, Api/ProjectReadinessApi.6.cs.
CREATE TABLE IF NOT EXISTS label_cost_cipher (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  superseded_at timestamptz,
  method text,
  key_material text,
  source_rate text,
  decimals integer,
  wrapper text,
  extra_payload text,
  effective_from date,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- pos_cash_movement: Api/PosCashApi.cs, Api/ManagementOpsApi.cs, Api/PosApi.cs.
CREATE TABLE IF NOT EXISTS pos_cash_movement (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  counter_account_code text,
  approved_by uuid,
  shift_id uuid,
  terminal text,
  kind text,
  amount numeric DEFAULT 0,
  reason text,
  doc_no text,
  doc_id uuid,
  occurred_at timestamptz,
  status text,
  branch_id uuid,
  client_ref text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_cash_movement_company_id_client_ref ON pos_cash_movement (company_id, client_ref) WHERE client_ref IS NOT NULL AND NOT is_deleted;

-- pos_event: Api/PosEventsApi.cs, Api/ManagementOpsApi.cs.
CREATE TABLE IF NOT EXISTS pos_event (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  branch_id uuid,
  shift_id uuid,
  terminal text,
  event_type text,
  user_id uuid,
  approver_id uuid,
  extra jsonb,
  doc_id uuid,
  occurred_at timestamptz,
  item_code text,
  item_name text,
  qty numeric DEFAULT 0,
  old_value numeric DEFAULT 0,
  new_value numeric DEFAULT 0,
  reason_code text,
  reason_text text,
  client_event_id uuid,
  approval_id uuid,
  client_ref text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_event_company_id_client_event_id ON pos_event (company_id, client_event_id) WHERE client_event_id IS NOT NULL;

-- pos_shift: Api/ManagementOpsApi.cs, Api/PosCashApi.cs, Api/PosApi.cs.
CREATE TABLE IF NOT EXISTS pos_shift (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  closed_at timestamptz,
  opened_at timestamptz,
  branch_id uuid,
  z_report jsonb,
  terminal text,
  opened_by uuid,
  opening_float numeric DEFAULT 0,
  declared_cash numeric DEFAULT 0,
  over_short numeric DEFAULT 0,
  counted_cash numeric DEFAULT 0,
  closed_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- print_text_variable: Api/TextVariablesApi.cs.
CREATE TABLE IF NOT EXISTS print_text_variable (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  var_key text,
  label text,
  value_text text,
  value_ar text,
  sort_order integer,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- print_user_paper: Api/TemplatesApi.2.cs.
CREATE TABLE IF NOT EXISTS print_user_paper (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  user_id uuid,
  paper text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
