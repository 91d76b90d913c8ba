-- Api (service contracts and card settlements):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- card_accrual_jobs: Api/CardSettlementsApi.14.cs.
CREATE TABLE IF NOT EXISTS card_accrual_jobs (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  batch_ext_ref text,
  merchant_id uuid,
  external_ref text,
  batch_id uuid,
  state text,
  last_error text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

-- card_chargeback: Api/CardSettlementsApi.ChargebackSettlement.cs, Api/CardSettlementsApi.cs, Api/CardSettlementsApi.2.cs.
CREATE TABLE IF NOT EXISTS card_chargeback (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  status text DEFAULT 'OPEN',
  respond_by date,
  amount numeric DEFAULT 0,
  settlement_id uuid,
  deduct_source text,
  deducted_on timestamptz,
  deduct_doc_id uuid,
  bank_gl_code text,
  fee_amount numeric DEFAULT 0,
  fee_vat_amount numeric DEFAULT 0,
  resolved_on date,
  resolve_doc_id uuid,
  case_no text,
  payment_mode_id uuid,
  doc_payment_id uuid,
  doc_id uuid,
  doc_no_snapshot text,
  reason_code text,
  opened_on date,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- card_settlement: Api/CardSettlementsApi.cs, Api/CardSettlementsApi.6.cs, Api/CardSettlementsApi.5.cs.
CREATE TABLE IF NOT EXISTS card_settlement (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  status text,
  settlement_no text,
  branch_id uuid,
  payment_mode_id uuid,
  profile_id text,
  acquirer_party_id uuid,
  bank_account_id uuid,
  bank_gl_code text,
  clearing_gl_code text,
  statement_ref text,
  statement_date date,
  value_date date,
  period_from date,
  period_to date,
  currency text,
  gross_amount numeric DEFAULT 0,
  refund_amount numeric DEFAULT 0,
  fee_amount numeric DEFAULT 0,
  fee_vat_amount numeric DEFAULT 0,
  chargeback_amount numeric DEFAULT 0,
  other_deduction_amount numeric DEFAULT 0,
  net_amount numeric DEFAULT 0,
  difference_reason text,
  variance_reason text,
  acquirer_invoice_no text,
  source text,
  import_hash text,
  rules_snapshot jsonb,
  notes text,
  expected_fee numeric DEFAULT 0,
  fee_variance numeric DEFAULT 0,
  difference_amount numeric DEFAULT 0,
  doc_id uuid,
  difference_account text,
  vat_claimed boolean NOT NULL DEFAULT false,
  posted_at timestamptz,
  cancelled_at timestamptz,
  cancel_reason text,
  cancelled_by uuid,
  posted_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- card_settlement_line: Api/CardSettlementsApi.7.cs, Api/CardSettlementsApi.cs, Api/CardSettlementsApi.17.cs.
CREATE TABLE IF NOT EXISTS card_settlement_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  settlement_id uuid,
  is_live boolean NOT NULL DEFAULT true,
  kind text,
  match_status text,
  line_no integer,
  txn_date date,
  auth_code text,
  batch_no text,
  terminal_id text,
  card_scheme text,
  card_type text,
  origin text,
  gross numeric DEFAULT 0,
  fee numeric DEFAULT 0,
  fee_vat numeric DEFAULT 0,
  net numeric DEFAULT 0,
  expected_fee numeric DEFAULT 0,
  doc_payment_id uuid,
  doc_id uuid,
  doc_no_snapshot text,
  booked_amount numeric DEFAULT 0,
  match_rule text,
  matched_by uuid,
  raw jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_attachment: Api/ServiceContractsApi.9.cs, Api/ServiceContractsApi.8.cs, Api/ServiceContractsApi.Visits.cs.
CREATE TABLE IF NOT EXISTS sc_attachment (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  uploaded_by uuid,
  kind text,
  file_name text,
  mime text,
  size_bytes bigint,
  caption text,
  uploaded_at timestamptz,
  owner_kind text,
  owner_id uuid,
  client_uuid uuid,
  bytes bytea,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_billing: Api/ServiceContractsApi.Billing.cs, Api/ServiceContractsApi.cs, Api/ServiceContractsApi.24.cs.
CREATE TABLE IF NOT EXISTS sc_billing (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  contract_id uuid,
  kind text,
  period_from date,
  amount numeric DEFAULT 0,
  period_to date,
  doc_id uuid,
  invoice_date date,
  visits_done integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_contract: Api/ServiceContractsApi.2.cs, Api/ServiceContractsApi.4.cs, Api/ServiceContractsApi.7.cs.
CREATE TABLE IF NOT EXISTS sc_contract (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  contract_no text,
  status text,
  start_date date,
  end_date date,
  party_id uuid,
  title text,
  term_kind text,
  billing_frequency text,
  billing_timing text,
  billing_day integer,
  billing_basis text,
  prorate boolean NOT NULL DEFAULT false,
  invoice_mode text,
  auto_renew boolean NOT NULL DEFAULT false,
  renewal_notice_days integer,
  renewal_uplift_pct numeric DEFAULT 0,
  period_anchor text,
  branch_id uuid,
  quotation_doc_id uuid,
  order_doc_id uuid,
  salesman_id uuid,
  team_id uuid,
  payment_term_id uuid,
  notes text,
  job_center_id uuid,
  activated_at timestamptz,
  renewed_from_id uuid,
  renewed_to_id uuid,
  cancel_reason_code text,
  cancel_note text,
  cancelled_at timestamptz,
  cancel_reason text,
  activated_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_contract_service: Api/ServiceContractsApi.3.cs, Api/ServiceContractsApi.30.cs, Api/ServiceContractsApi.8.cs.
CREATE TABLE IF NOT EXISTS sc_contract_service (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  description text,
  site_id uuid,
  monthly_fee numeric DEFAULT 0,
  visit_rate numeric DEFAULT 0,
  bill_basis text,
  effective_from date,
  effective_to date,
  contract_id uuid,
  is_active boolean NOT NULL DEFAULT true,
  line_no integer,
  freq_kind text,
  interval_n integer,
  weekdays text,
  month_day integer,
  custom_dates jsonb,
  visit_time time,
  duration_minutes integer,
  team_id uuid,
  checklist jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_lookup: Api/ServiceContractsApi.7.cs, Api/ServiceContractsApi.8.cs, Api/ServiceContractsApi.31.cs.
CREATE TABLE IF NOT EXISTS sc_lookup (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  kind text,
  name text,
  sort_order integer,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_message: Api/ServiceContractsApi.10.cs, Api/ServiceContractsApi.9.cs.
CREATE TABLE IF NOT EXISTS sc_message (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  visit_id uuid,
  contract_id uuid,
  kind text,
  to_address text,
  share_log_id uuid,
  status text,
  note text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

-- sc_numbering: Api/ServiceContractsApi.7.cs, Api/ServiceContractsApi.33.cs.
CREATE TABLE IF NOT EXISTS sc_numbering (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  kind text,
  prefix text,
  pad integer,
  next_no bigint DEFAULT 1,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sc_numbering_company_id_kind ON sc_numbering (company_id, kind) WHERE NOT is_deleted;

-- sc_site: Api/ServiceContractsApi.7.cs, Printing/ServiceContractPayload.cs, Api/ServiceContractsApi.8.cs.
CREATE TABLE IF NOT EXISTS sc_site (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  address text,
  area text,
  contact_person text,
  contact_phone text,
  access_notes text,
  code text,
  party_id uuid,
  latitude numeric DEFAULT 0,
  longitude numeric DEFAULT 0,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_team: Api/ServiceContractsApi.8.cs, Api/ServiceContractsApi.31.cs, Api/ServiceContractsApi.2.cs.
CREATE TABLE IF NOT EXISTS sc_team (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  leader_id uuid,
  name text,
  code text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sc_team_member: Api/ServiceContractsApi.8.cs, Api/ServiceContractsApi.11.cs, Api/ServiceContractsApi.Visits.cs.
CREATE TABLE IF NOT EXISTS sc_team_member (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  team_id uuid,
  employee_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sc_team_member_team_id_employee_id ON sc_team_member (team_id, employee_id) WHERE NOT is_deleted;

-- sc_visit: Api/ServiceContractsApi.31.cs, Api/ServiceContractsApi.Visits.cs, Api/ServiceContractsApi.11.cs.
CREATE TABLE IF NOT EXISTS sc_visit (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  reason_code text,
  status text,
  scheduled_date date,
  party_id uuid,
  team_id uuid,
  contract_id uuid,
  check_out_at timestamptz,
  check_in_at timestamptz,
  customer_rating numeric DEFAULT 0,
  service_id uuid,
  site_id uuid,
  visit_no integer,
  scheduled_time time,
  duration_minutes integer,
  origin text,
  reason_note text,
  rescheduled_from_id uuid,
  rescheduled_to_id uuid,
  completed_at timestamptz,
  checklist jsonb,
  remarks text,
  customer_signed_by uuid,
  billing_id uuid,
  branch_id uuid,
  check_in_lat numeric DEFAULT 0,
  check_in_lng numeric DEFAULT 0,
  completed_by uuid,
  client_uuid uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sc_visit_service_id_scheduled_date ON sc_visit (service_id, scheduled_date) WHERE origin = 'PATTERN' AND NOT is_deleted AND status <> 'CANCELLED';

-- sc_visit_crew: Api/ServiceContractsApi.Visits.cs, Printing/ServiceContractPayload.cs.
CREATE TABLE IF NOT EXISTS sc_visit_crew (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  visit_id uuid,
  employee_id uuid,
  is_leader boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
