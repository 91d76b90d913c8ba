-- Api (sales activity, commission and proposals):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- commission_advance: Api/CommissionApi.4.cs, Api/CommissionApi.10.cs, Api/CommissionApi.11.cs.
CREATE TABLE IF NOT EXISTS commission_advance (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  amount numeric DEFAULT 0,
  recovered_amount numeric DEFAULT 0,
  employee_id uuid,
  status text,
  advance_date date,
  pay_account_code text,
  reference text,
  notes text,
  doc_id uuid,
  reversed_by uuid,
  reversed_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- commission_line: Api/CommissionApi.Written.cs, Api/CommissionApi.3.cs, Api/CommissionApi.6.cs.
CREATE TABLE IF NOT EXISTS commission_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  source_key text,
  scheme_id text,
  amount numeric DEFAULT 0,
  statement_id uuid,
  is_live boolean NOT NULL DEFAULT false,
  kind text,
  party_id uuid,
  item_id uuid,
  line_no integer,
  event_date date,
  doc_id uuid,
  doc_no_snapshot text,
  base_kind text,
  base_amount numeric DEFAULT 0,
  qty numeric DEFAULT 0,
  rate_pct numeric DEFAULT 0,
  unit_amount numeric,
  rule_id text,
  rule_snapshot jsonb,
  flag text,
  reason text,
  reverses_line_id uuid,
  employee_id uuid,
  doc_line_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- commission_origin: Api/CommissionApi.9.cs, Api/CommissionApi.6.cs, Api/CommissionApi.5.cs.
CREATE TABLE IF NOT EXISTS commission_origin (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  fact_id uuid,
  employee_id uuid,
  kind text,
  timing text,
  doc_id uuid,
  doc_line_id uuid,
  item_id uuid,
  scheme_id text,
  rule_id text,
  base_kind text,
  base_amount numeric DEFAULT 0,
  qty numeric DEFAULT 0,
  rate_pct numeric DEFAULT 0,
  unit_amount numeric,
  factor numeric DEFAULT 0,
  split_pct numeric DEFAULT 0,
  amount numeric DEFAULT 0,
  net_amount numeric DEFAULT 0,
  gp_amount numeric DEFAULT 0,
  event_date date,
  frozen_statement_id uuid,
  is_live boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- commission_payout: Api/CommissionApi.4.cs, Api/CommissionApi.12.cs, Api/CommissionApi.cs.
CREATE TABLE IF NOT EXISTS commission_payout (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  payout_date date,
  amount numeric DEFAULT 0,
  advance_recovered numeric DEFAULT 0,
  pay_account_code text,
  doc_id uuid,
  statement_id uuid,
  status text,
  channel text,
  employee_id uuid,
  reference text,
  notes text,
  advance_applications jsonb,
  reversed_by uuid,
  reversed_at timestamptz,
  payroll_run_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- commission_statement: Api/CommissionApi.3.cs, Api/CommissionApi.Written.cs, Api/CommissionApi.5.cs.
CREATE TABLE IF NOT EXISTS commission_statement (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  employee_id uuid,
  statement_no text,
  period text,
  period_from date,
  period_to date,
  status text,
  accrual_amount numeric DEFAULT 0,
  net_amount numeric DEFAULT 0,
  paid_amount numeric DEFAULT 0,
  facts_hash text,
  accrual_doc_id uuid,
  payout_id uuid,
  prepared_by uuid,
  submitted_by uuid,
  branch_id uuid,
  approved_by uuid,
  approved_at timestamptz,
  earned_amount numeric DEFAULT 0,
  clawback_amount numeric DEFAULT 0,
  adjustment_amount numeric DEFAULT 0,
  carried_in_amount numeric DEFAULT 0,
  prepared_at timestamptz,
  submitted_at timestamptz,
  voided_by uuid,
  voided_at timestamptz,
  void_reason text,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- proposal_signatory: Api/ProposalLibraryApi.cs, Api/ProposalExtra.cs.
CREATE TABLE IF NOT EXISTS proposal_signatory (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  name_ar text,
  designation text,
  designation_ar text,
  signature bytea,
  is_default boolean NOT NULL DEFAULT false,
  sort_order integer,
  is_active boolean NOT NULL DEFAULT true,
  signature_mime text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- proposal_template: Api/ProposalLibraryApi.cs.
CREATE TABLE IF NOT EXISTS proposal_template (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  description text,
  content jsonb,
  print_format text,
  is_default boolean NOT NULL DEFAULT false,
  sort_order integer,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- proposal_text_block: Api/ProposalLibraryApi.cs.
CREATE TABLE IF NOT EXISTS proposal_text_block (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  section text,
  name text,
  body text,
  body_ar text,
  is_default boolean NOT NULL DEFAULT false,
  sort_order integer,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_attachment: Api/SalesActivityApi.13.cs, Api/SalesActivityApi.7.cs, Api/SalesActivityApi.5.cs.
CREATE TABLE IF NOT EXISTS sa_attachment (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  owner_kind text,
  owner_id uuid,
  uploaded_by uuid,
  filename text,
  mime text,
  bytes bytea,
  uploaded_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_enquiry: Api/SalesActivityApi.6.cs, Api/SalesActivityApi.13.cs, Api/SalesActivityApi.11.cs.
CREATE TABLE IF NOT EXISTS sa_enquiry (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  party_id uuid,
  prospect_id uuid,
  salesman_id uuid,
  source_code text,
  status text,
  lost_reason_code text,
  quotation_doc_id uuid,
  order_doc_id uuid,
  enquiry_no text,
  receipt_date date,
  contact_person text,
  description text,
  qty numeric DEFAULT 0,
  unit text,
  delivery_location text,
  expected_date date,
  priority integer,
  status_changed_at timestamptz,
  lost_note text,
  commercial_notes text,
  next_follow_up_date date,
  follow_up_count integer,
  last_follow_up_at timestamptz,
  first_quoted_at timestamptz,
  closed_at timestamptz,
  branch_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_enquiry_event: Api/SalesActivityApi.5.cs.
CREATE TABLE IF NOT EXISTS sa_enquiry_event (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  doc_id uuid,
  by_user uuid,
  "at" timestamptz NOT NULL DEFAULT clock_timestamp(),
  kind text,
  from_status text,
  to_status text,
  note text,
  enquiry_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_enquiry_line: Api/SalesActivityApi.5.cs, Api/SalesActivityApi.17.cs, Api/SalesActivityApi.16.cs.
CREATE TABLE IF NOT EXISTS sa_enquiry_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  item_id uuid,
  line_no integer,
  description text,
  qty numeric DEFAULT 0,
  unit text,
  notes text,
  enquiry_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_lookup: Api/SalesActivityApi.13.cs, Api/SalesActivityApi.cs, Api/SalesActivityApi.3.cs.
CREATE TABLE IF NOT EXISTS sa_lookup (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  kind text,
  code text,
  is_active boolean NOT NULL DEFAULT true,
  name text,
  sort_order integer,
  is_system boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_month_plan: Api/SalesActivityApi.8.cs, Api/SalesActivityApi.7.cs, Api/SalesActivityApi.9.cs.
CREATE TABLE IF NOT EXISTS sa_month_plan (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  salesman_id uuid,
  decided_by uuid,
  plan_no text,
  period text,
  period_from date,
  period_to date,
  status text DEFAULT 'DRAFT',
  daily_visit_target numeric DEFAULT 0,
  target_visits integer,
  target_sales numeric,
  target_collection numeric,
  target_new_customers integer,
  notes text,
  copied_from_plan_id uuid,
  submitted_at timestamptz,
  decided_at timestamptz,
  decision_note text,
  branch_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_numbering: Api/SalesActivityApi.3.cs, Api/SalesActivityApi.cs.
CREATE TABLE IF NOT EXISTS sa_numbering (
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
CREATE UNIQUE INDEX IF NOT EXISTS ux_sa_numbering_company_id_kind ON sa_numbering (company_id, kind) WHERE NOT is_deleted;

-- sa_plan_line: Api/SalesActivityApi.7.cs, Api/SalesActivityApi.cs, Api/SalesActivityApi.10.cs.
CREATE TABLE IF NOT EXISTS sa_plan_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  salesman_id uuid,
  party_id uuid,
  prospect_id uuid,
  enquiry_id uuid,
  purpose_code text,
  reason_code text,
  plan_id uuid,
  plan_date date,
  contact_person text,
  area text,
  location text,
  intended_time time,
  planned_follow_up text,
  origin text,
  status text DEFAULT 'PLANNED',
  reason_note text,
  rescheduled_from_id uuid,
  rescheduled_to_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_prospect: Api/SalesActivityApi.4.cs, Api/SalesActivityApi.13.cs, Api/SalesActivityApi.11.cs.
CREATE TABLE IF NOT EXISTS sa_prospect (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  name text,
  code text,
  salesman_id uuid,
  party_id uuid,
  contact_person text,
  phone text,
  email text,
  area text,
  address text,
  territory_id uuid,
  notes text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_team: Api/SalesActivityApi.3.cs, Api/SalesActivityApi.4.cs.
CREATE TABLE IF NOT EXISTS sa_team (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  salesman_id uuid,
  manager_user_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sa_team_company_id_manager_user_id_salesman_id ON sa_team (company_id, manager_user_id, salesman_id) WHERE NOT is_deleted;

-- sa_visit: Api/SalesActivityApi.Written.cs, Api/SalesActivityApi.13.cs, Api/SalesActivityApi.7.cs.
CREATE TABLE IF NOT EXISTS sa_visit (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  visit_date date,
  activity_type text,
  status text,
  outcome text,
  next_action text,
  next_action_due date,
  enquiry_id uuid,
  plan_line_id uuid,
  check_in_at timestamptz,
  salesman_id uuid,
  party_id uuid,
  prospect_id uuid,
  quotation_doc_id uuid,
  order_doc_id uuid,
  collection_doc_id uuid,
  purpose_code text,
  client_uuid text,
  persons_met text,
  check_out_at timestamptz,
  check_in_lat numeric DEFAULT 0,
  check_in_lng numeric DEFAULT 0,
  check_in_accuracy numeric,
  check_out_lat numeric,
  check_out_lng numeric,
  discussion text,
  next_action_done boolean NOT NULL DEFAULT false,
  source text,
  branch_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sa_visit_cycle: Api/SalesActivityApi.5.cs, Api/SalesActivityApi.8.cs, Api/SalesActivityApi.4.cs.
CREATE TABLE IF NOT EXISTS sa_visit_cycle (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  salesman_id uuid,
  party_id uuid,
  prospect_id uuid,
  every_days integer,
  weekday integer,
  purpose_code text,
  intended_time time,
  area text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- sales_target: Api/ManagementSettingsApi.cs, Api/CommissionApi.6.cs, Api/ProfitabilityApi.cs.
CREATE TABLE IF NOT EXISTS sales_target (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  revenue_target numeric DEFAULT 0,
  gp_target numeric DEFAULT 0,
  salesman_id uuid,
  period_month text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_sales_target_company_id_salesman_id_period_month ON sales_target (company_id, salesman_id, period_month);
