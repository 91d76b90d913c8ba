-- Api (accounting, banking, tax and documents):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- amortization_line: Api/AmortizationApi.2.cs, Api/AmortizationApi.cs, Api/ExceptionEngineApi.cs.
CREATE TABLE IF NOT EXISTS amortization_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  schedule_id uuid,
  period_no integer,
  period_label text,
  period_date date,
  amount numeric DEFAULT 0,
  status text NOT NULL DEFAULT 'PENDING',
  posted_doc_id uuid,
  posted_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- amortization_schedule: Api/AmortizationApi.2.cs, Api/AmortizationApi.cs, Api/ExceptionEngineApi.cs.
CREATE TABLE IF NOT EXISTS amortization_schedule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  status text,
  kind text,
  schedule_no text,
  branch_id uuid,
  description text,
  source_doc_id uuid,
  total_amount numeric DEFAULT 0,
  bs_account_id uuid,
  pl_account_id uuid,
  cost_center_id uuid,
  start_date date,
  end_date date,
  periods integer,
  frequency text,
  method text,
  posting_mode text,
  narration_template text,
  amortized_amount numeric DEFAULT 0,
  terminated_on date,
  terminate_reason text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- bank_recon_entry: Api/CardSettlementsApi.cs, Api/AccountingTransactionsApi.5.cs, Api/AccountingTransactionsApi.9.cs.
CREATE TABLE IF NOT EXISTS bank_recon_entry (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  gl_entry_id uuid,
  statement_date date,
  bank_account_id uuid,
  statement_ref text,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_bank_recon_entry_gl_entry_id ON bank_recon_entry (gl_entry_id);

-- bank_statement_import: Api/CardSettlementsApi.cs, Api/CardSettlementsApi.2.cs, Api/CardSettlementsApi.ImportBank.cs.
CREATE TABLE IF NOT EXISTS bank_statement_import (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  bank_account_id uuid,
  statement_ref text,
  file_name text,
  to_date date,
  format text,
  from_date date,
  opening_balance numeric DEFAULT 0,
  closing_balance numeric DEFAULT 0,
  line_count integer,
  status text,
  currency text,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- bank_statement_line: Api/CardSettlementsApi.cs, Api/CardSettlementsApi.2.cs, Api/CardSettlementsApi.11.cs.
CREATE TABLE IF NOT EXISTS bank_statement_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  import_id uuid,
  value_date date,
  booking_date date,
  amount numeric DEFAULT 0,
  match_status text,
  suggested_settlement_ids uuid[],
  matched_settlement_ids uuid[],
  recon_entry_ids uuid[],
  line_no integer,
  reference text,
  description text,
  balance numeric DEFAULT 0,
  match_rule text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- cheque_format: Api/ChequeApi.cs.
CREATE TABLE IF NOT EXISTS cheque_format (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  bank_account_id uuid,
  name text,
  page_width_mm numeric DEFAULT 0,
  page_height_mm numeric DEFAULT 0,
  font_size_pt numeric DEFAULT 0,
  payee_x numeric DEFAULT 0,
  payee_y numeric DEFAULT 0,
  date_x numeric DEFAULT 0,
  date_y numeric DEFAULT 0,
  date_box_mm numeric DEFAULT 0,
  figures_x numeric DEFAULT 0,
  figures_y numeric DEFAULT 0,
  words1_x numeric DEFAULT 0,
  words1_y numeric DEFAULT 0,
  words2_x numeric DEFAULT 0,
  words2_y numeric DEFAULT 0,
  ac_payee_x numeric DEFAULT 0,
  ac_payee_y numeric DEFAULT 0,
  ac_payee_text text,
  memo_x numeric DEFAULT 0,
  memo_y numeric DEFAULT 0,
  caps_words boolean NOT NULL DEFAULT false,
  show_payee boolean NOT NULL DEFAULT false,
  show_date boolean NOT NULL DEFAULT false,
  show_figures boolean NOT NULL DEFAULT false,
  show_words boolean NOT NULL DEFAULT false,
  show_ac_payee boolean NOT NULL DEFAULT false,
  show_memo boolean NOT NULL DEFAULT false,
  nudge_x numeric DEFAULT 0,
  nudge_y numeric DEFAULT 0,
  is_default boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- cheque_print_log: Api/ChequeApi.cs.
CREATE TABLE IF NOT EXISTS cheque_print_log (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  source_type text,
  source_id uuid,
  printed_at timestamptz DEFAULT now(),
  kind text,
  cheque_no text,
  amount numeric DEFAULT 0,
  payee text,
  format_id uuid,
  format_name text,
  bank_account_id uuid,
  currency text,
  cheque_date date,
  source_ref text,
  copy_no integer,
  is_reprint boolean NOT NULL DEFAULT false,
  reprint_reason text,
  printed_by uuid,
  extra jsonb,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- ct_computation: Api/CorporateTaxApi.cs.
CREATE TABLE IF NOT EXISTS ct_computation (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  period_from date,
  period_to date,
  revenue numeric DEFAULT 0,
  taxable_income numeric DEFAULT 0,
  relief_elected boolean NOT NULL DEFAULT false,
  relief_eligible boolean NOT NULL DEFAULT false,
  relief_applied numeric DEFAULT 0,
  tax_payable numeric DEFAULT 0,
  computed_at timestamptz NOT NULL DEFAULT now(),
  note text,
  accounting_profit numeric DEFAULT 0,
  add_backs numeric DEFAULT 0,
  deductions numeric DEFAULT 0,
  taxable_before_relief numeric DEFAULT 0,
  relief_outcome text,
  free_zone boolean NOT NULL DEFAULT false,
  zero_rate_band numeric DEFAULT 0,
  taxable_at_rate numeric DEFAULT 0,
  standard_rate numeric DEFAULT 0,
  sbr_revenue_cap numeric DEFAULT 0,
  sbr_last_period_end date,
  rule_id uuid,
  branch_codes text,
  computed_by uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- ct_computation_line: Api/CorporateTaxApi.cs.
CREATE TABLE IF NOT EXISTS ct_computation_line (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  description text,
  kind text,
  amount numeric DEFAULT 0,
  computation_id uuid,
  line_no integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- ct_rate_rule: Api/CorporateTaxApi.cs.
CREATE TABLE IF NOT EXISTS ct_rate_rule (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  effective_from date,
  effective_to date,
  zero_rate_band numeric DEFAULT 0,
  standard_rate numeric DEFAULT 0,
  sbr_revenue_cap numeric DEFAULT 0,
  sbr_last_period_end date,
  source text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now()
);

-- doc_comment: Api/DocTimelineApi.cs.
CREATE TABLE IF NOT EXISTS doc_comment (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  doc_id uuid,
  body text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  created_by uuid,
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- doc_line_component: Api/QuotationRevisions.cs, Api/BundleComponents.cs.
CREATE TABLE IF NOT EXISTS doc_line_component (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  doc_id uuid,
  doc_line_id uuid,
  line_no integer,
  component_item_id uuid,
  qty numeric DEFAULT 0,
  uom_id uuid,
  factor numeric DEFAULT 0,
  print_on_invoice boolean NOT NULL DEFAULT false,
  is_default boolean NOT NULL DEFAULT false,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- doc_submit_idempotency: Api/OpeningBalancesApi.3.cs, Api/OpeningBalancesApi.12.cs, Api/PosApi.3.2.cs.
CREATE TABLE IF NOT EXISTS doc_submit_idempotency (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  doc_id uuid,
  endpoint text,
  status text,
  idempotency_key text,
  payload_hash text,
  doc_no text,
  total_debit numeric DEFAULT 0,
  total_credit numeric DEFAULT 0,
  error_code text,
  error_message text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_doc_submit_idempotency_company_id_endpoint_idempotency_key ON doc_submit_idempotency (company_id, endpoint, idempotency_key);

-- einvoice_archive: Api/ProjectReadinessApi.7.cs, Api/EInvoiceApi.2.cs, Api/EInvoiceApi.cs.
CREATE TABLE IF NOT EXISTS einvoice_archive (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  queue_id uuid,
  artifact_type text,
  content text,
  provider_msg_id text,
  archived_at timestamptz,
  content_type text,
  content_hash text,
  doc_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_einvoice_archive_company_id_queue_id_artifact_type_content_hash ON einvoice_archive (company_id, queue_id, artifact_type, content_hash);

-- einvoice_queue: Api/EInvoiceApi.cs, Api/ProjectReadinessApi.7.cs, Api/EInvoiceApi.9.cs.
CREATE TABLE IF NOT EXISTS einvoice_queue (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  doc_id uuid,
  invoice_uuid uuid,
  validation jsonb,
  idempotency_key text,
  direction text,
  asp_code text,
  mode text,
  status text,
  payload_hash text,
  error_text text,
  submitted_at timestamptz,
  accepted_at timestamptz,
  rejected_at timestamptz,
  attempts integer,
  next_attempt_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- expense_type: Api/ExpenseTypesApi.cs, Api/ChargeReportsApi.cs, Api/DocCharges.cs.
CREATE TABLE IF NOT EXISTS expense_type (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  account_id uuid,
  tax_code_id uuid,
  kind text,
  name_ar text,
  vat_recovery text,
  vat_recovery_pct numeric DEFAULT 0,
  allocate_to_landed boolean NOT NULL DEFAULT false,
  alloc_basis text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- fx_rate: Api/CurrenciesApi.cs.
CREATE TABLE IF NOT EXISTS fx_rate (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  currency text,
  rate_date date,
  rate numeric DEFAULT 0,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fx_rate_company_id_currency_rate_date ON fx_rate (company_id, currency, rate_date);

-- party_rcm_declaration: Api/RcmApi.cs, Api/ExceptionEngineApi.cs.
CREATE TABLE IF NOT EXISTS party_rcm_declaration (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  party_id uuid,
  valid_to date,
  direction text,
  rcm_category_id uuid,
  purpose text,
  valid_from date,
  document_name text,
  verified_by uuid,
  verified_on date,
  status text,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- payment_term: Api/SettingsMastersApi.cs, Api/SettingsMastersApi.2.cs, Api/ServiceContractsApi.Billing.cs.
CREATE TABLE IF NOT EXISTS payment_term (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  days integer,
  is_active boolean NOT NULL DEFAULT true,
  is_default boolean NOT NULL DEFAULT false,
  name text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- petty_cash_advance: Api/PettyCashApi.cs, Api/PettyCashApi.2.cs, Api/ReportsApi.13.cs.
CREATE TABLE IF NOT EXISTS petty_cash_advance (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  float_id uuid,
  employee_id uuid,
  issue_doc_id uuid,
  advance_date date,
  amount numeric DEFAULT 0,
  balance numeric DEFAULT 0,
  purpose text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- petty_cash_count: Api/PettyCashApi.cs, Api/PettyCashApi.2.cs.
CREATE TABLE IF NOT EXISTS petty_cash_count (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  count_date date,
  variance numeric DEFAULT 0,
  float_id uuid,
  counted_by uuid,
  adjustment_doc_id uuid,
  system_amount numeric DEFAULT 0,
  physical_amount numeric DEFAULT 0,
  notes text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- petty_cash_float: Api/PettyCashApi.cs, Api/PettyCashApi.2.cs, Api/ReportsApi.13.cs.
CREATE TABLE IF NOT EXISTS petty_cash_float (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  account_id uuid,
  custodian_employee_id uuid,
  branch_id uuid,
  code text,
  name text,
  imprest_amount numeric DEFAULT 0,
  replenish_threshold numeric DEFAULT 0,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- rcm_category: Api/RcmApi.cs, Api/DocsApi.16.cs, Api/ItemsApi.9.cs.
CREATE TABLE IF NOT EXISTS rcm_category (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  statement_en text,
  statement_ar text,
  is_active boolean NOT NULL DEFAULT true,
  name text,
  name_ar text,
  legal_ref text,
  effective_from date,
  effective_to date,
  applies_sales boolean NOT NULL DEFAULT false,
  applies_purchase boolean NOT NULL DEFAULT false,
  requires_declaration boolean NOT NULL DEFAULT false,
  exclude_zero_rated_export boolean NOT NULL DEFAULT false,
  tax_code_id uuid,
  vat_box_supply integer,
  vat_box_input integer,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_rcm_category_company_id_code ON rcm_category (company_id, code);
