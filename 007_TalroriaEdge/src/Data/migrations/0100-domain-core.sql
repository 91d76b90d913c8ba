-- Domain: tables and columns the Domain SQL reads and writes (CREATE IF NOT EXISTS; columns another
-- part may already have are added only when missing).

CREATE TABLE IF NOT EXISTS account (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE account ADD COLUMN IF NOT EXISTS account_type text;
ALTER TABLE account ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE account ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE account ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE account ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE account ADD COLUMN IF NOT EXISTS is_group boolean NOT NULL DEFAULT false;
ALTER TABLE account ADD COLUMN IF NOT EXISTS is_system boolean NOT NULL DEFAULT false;
ALTER TABLE account ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE account ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE account ADD COLUMN IF NOT EXISTS parent_id uuid;
ALTER TABLE account ADD COLUMN IF NOT EXISTS root text;

CREATE TABLE IF NOT EXISTS app_setting (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE app_setting ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE app_setting ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE app_setting ADD COLUMN IF NOT EXISTS key text;
ALTER TABLE app_setting ADD COLUMN IF NOT EXISTS value jsonb;

CREATE TABLE IF NOT EXISTS app_user (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE app_user ADD COLUMN IF NOT EXISTS full_name text;
ALTER TABLE app_user ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE app_user ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE app_user ADD COLUMN IF NOT EXISTS max_discount_pct numeric;
ALTER TABLE app_user ADD COLUMN IF NOT EXISTS username text;

CREATE TABLE IF NOT EXISTS approval_action (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS action text;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS actor_user_id uuid;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS level_no integer NOT NULL DEFAULT 0;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS request_id uuid;
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS approval_criterion (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS criterion_key text;
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS matrix_id uuid;
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS op text;
ALTER TABLE approval_criterion ADD COLUMN IF NOT EXISTS value jsonb;

CREATE TABLE IF NOT EXISTS approval_delegation (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS from_date date;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS from_user_id uuid;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS to_date date;
ALTER TABLE approval_delegation ADD COLUMN IF NOT EXISTS to_user_id uuid;

CREATE TABLE IF NOT EXISTS approval_level (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS approver_kind text;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS approver_role_id uuid;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS approver_user_id uuid;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS escalate_to_level integer;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS level_no integer NOT NULL DEFAULT 0;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS matrix_id uuid;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS min_approvals integer NOT NULL DEFAULT 1;
ALTER TABLE approval_level ADD COLUMN IF NOT EXISTS sla_hours integer;

CREATE TABLE IF NOT EXISTS approval_matrix (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS forbid_self_approval boolean NOT NULL DEFAULT false;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS on_no_approver text;
ALTER TABLE approval_matrix ADD COLUMN IF NOT EXISTS priority integer NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS approval_request (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS action text;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS actor_user_id uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS current_level integer NOT NULL DEFAULT 0;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS decided_at timestamptz;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS level_no integer NOT NULL DEFAULT 0;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS matrix_id uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS matrix_snapshot jsonb;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS payload_hash text;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS request_id uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS requested_at timestamptz DEFAULT now();
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS requested_by uuid;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS state text;
ALTER TABLE approval_request ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS asset_category (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS accum_dep_account_id uuid;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS asset_account_id uuid;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS default_life_months integer;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS default_method text;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS default_rb_rate numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS default_residual_pct numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS dep_expense_account_id uuid;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS asset_ledger (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS accum_delta numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS asset_id uuid;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS cost_delta numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS event text;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS event_date date;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS gain_loss numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS is_reversal boolean NOT NULL DEFAULT false;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS period text;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS proceeds numeric NOT NULL DEFAULT 0;
ALTER TABLE asset_ledger ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS branch (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE branch ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE branch ADD COLUMN IF NOT EXISTS name text;

CREATE TABLE IF NOT EXISTS company (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE company ADD COLUMN IF NOT EXISTS base_currency text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS emirate_code text;
ALTER TABLE company ADD COLUMN IF NOT EXISTS fiscal_start integer DEFAULT 1;
ALTER TABLE company ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE company ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS cost_center (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE cost_center ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS cost_trueup_ledger (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS actual_rate numeric;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS actual_value numeric;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS cost_effect numeric NOT NULL DEFAULT 0;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS ctu_doc_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS is_reversal boolean NOT NULL DEFAULT false;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS line_base_qty numeric NOT NULL DEFAULT 0;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS prov_rate numeric NOT NULL DEFAULT 0;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS prov_value_delta numeric NOT NULL DEFAULT 0;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS qty_delta numeric NOT NULL DEFAULT 0;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS receipt_doc_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS receipt_doc_line_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS return_doc_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS sale_doc_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS sale_doc_line_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS serial_unit_id uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE cost_trueup_ledger ADD COLUMN IF NOT EXISTS warehouse_id uuid;

CREATE TABLE IF NOT EXISTS currency (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE currency ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS decimals integer NOT NULL DEFAULT 0;
ALTER TABLE currency ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS doc (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc ADD COLUMN IF NOT EXISTS amend_seq integer NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS approval_state text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS approved_by uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS doc_date date;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS doc_discount numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS doc_no text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS due_date date;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS extra jsonb;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS fx_rate numeric NOT NULL DEFAULT 1;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS grand_total numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS payment_terms_days integer NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE doc ADD COLUMN IF NOT EXISTS posted_by uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS price_list_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS ref_doc_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS rounding numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS salesman_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS subtotal numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS taxable numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE doc ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS vat_total numeric NOT NULL DEFAULT 0;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS warehouse_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS workflow_state text;

CREATE TABLE IF NOT EXISTS doc_charge_alloc (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS amount numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS basis text;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS charge_line_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS cogs_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS expense_type_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS target_doc_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS target_line_id uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE doc_charge_alloc ADD COLUMN IF NOT EXISTS warehouse_id uuid;

CREATE TABLE IF NOT EXISTS doc_line (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS batch_no text;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS consumed_qty numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS cost_at_post numeric;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS description text;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS disc_amt numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS disc_pct numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS extra jsonb;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS factor numeric NOT NULL DEFAULT 1;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS line_no integer NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS line_total numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS qty numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS rack_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS rate numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS rcm_category_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS ref_line_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS serial_nos text[];
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS tax_code_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS uom_id uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS vat_amt numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS warehouse_id uuid;

CREATE TABLE IF NOT EXISTS doc_line_consumption (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS qty numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS relation text;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS source_doc_id uuid;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS source_line_id uuid;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS target_doc_id uuid;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS target_line_id uuid;
ALTER TABLE doc_line_consumption ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS doc_payment (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS amount numeric NOT NULL DEFAULT 0;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS mode text;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS mode_id uuid;
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS doc_source_link (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_source_link ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_source_link ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_source_link ADD COLUMN IF NOT EXISTS source_doc_id uuid;
ALTER TABLE doc_source_link ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS doc_workflow_history (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS actor_user_id uuid;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS definition_id uuid;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS from_state text;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS to_state text;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS transition_id uuid;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS fact_sales_line (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS approved_by uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS below_cost_flag boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS brand_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS category_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS cost_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS discount_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS discount_excess_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS discount_pct numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS doc_date date;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS doc_line_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS gross_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS gross_profit numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS is_return boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS is_reversal boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS item_group_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS net_amount numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS period_day date;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS period_month text;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS period_quarter text;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS period_week text;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS period_year smallint;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS policy_cap_pct numeric;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS price_list_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS qty numeric NOT NULL DEFAULT 0;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS rcm_flag boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS salesman_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS self_approved boolean NOT NULL DEFAULT false;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS territory_id uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS uom_factor numeric NOT NULL DEFAULT 1;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS variant_code text;
ALTER TABLE fact_sales_line ADD COLUMN IF NOT EXISTS vat_amount numeric NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS fiscal_year (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS ends date;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS is_closed boolean NOT NULL DEFAULT false;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE fiscal_year ADD COLUMN IF NOT EXISTS starts date;

CREATE TABLE IF NOT EXISTS fixed_asset (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS accum_dep_account_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS asset_account_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS category_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS cost numeric NOT NULL DEFAULT 0;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS cost_center_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS dep_expense_account_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS dep_start_date date;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS disposed_on date;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS life_months integer NOT NULL DEFAULT 0;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS location text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS method text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS opening_accum_dep numeric NOT NULL DEFAULT 0;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS purchase_date date;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS purchase_qty integer;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS purchase_unit integer;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS rb_rate numeric;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS residual_value numeric NOT NULL DEFAULT 0;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS serial_no text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS source_doc_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS source_kind text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS supplier_id uuid;
ALTER TABLE fixed_asset ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS garage_insurance_claim (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_net numeric;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS insurer_party_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS gl_entry (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS account_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS against_doc_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS cost_center_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS credit numeric NOT NULL DEFAULT 0;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS debit numeric NOT NULL DEFAULT 0;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS entry_no integer NOT NULL DEFAULT 0;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS is_reversal boolean NOT NULL DEFAULT false;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS job_center_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS narration text;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS project_center_id uuid;
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS updated_by uuid;

CREATE TABLE IF NOT EXISTS item (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE item ADD COLUMN IF NOT EXISTS base_uom uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS brand_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS category_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS cost_method text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS current_doc_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS group_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE item ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS item_type text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS notes text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS provisional_sale boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS serial_no text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS sold_from_warehouse_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS sold_party_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS standard_cost numeric NOT NULL DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE item ADD COLUMN IF NOT EXISTS track_serial boolean NOT NULL DEFAULT false;
ALTER TABLE item ADD COLUMN IF NOT EXISTS unit_volume numeric;
ALTER TABLE item ADD COLUMN IF NOT EXISTS unit_weight numeric;
ALTER TABLE item ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS vat_code_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS warehouse_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS warranty_end date;
ALTER TABLE item ADD COLUMN IF NOT EXISTS warranty_months integer NOT NULL DEFAULT 0;
ALTER TABLE item ADD COLUMN IF NOT EXISTS warranty_start date;

CREATE TABLE IF NOT EXISTS item_group (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS parent_id uuid;

CREATE TABLE IF NOT EXISTS job_center (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS notification (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE notification ADD COLUMN IF NOT EXISTS body text;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS is_read boolean NOT NULL DEFAULT false;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS read_at timestamptz;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS route text;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS title text;
ALTER TABLE notification ADD COLUMN IF NOT EXISTS user_id uuid;

CREATE TABLE IF NOT EXISTS numbering_series (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS fiscal_reset boolean NOT NULL DEFAULT false;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS next_no bigint NOT NULL DEFAULT 1;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS pad smallint NOT NULL DEFAULT 0;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS period_key text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS period_kind text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS prefix text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS separator text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS start_no bigint NOT NULL DEFAULT 1;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS suffix text;
ALTER TABLE numbering_series ADD COLUMN IF NOT EXISTS updated_by uuid;
-- One live series per company, branch and document type; the company-wide series (no branch) counts as one.
CREATE UNIQUE INDEX IF NOT EXISTS ux_numbering_series_company_id_branch_id_doc_type ON numbering_series (company_id, branch_id, doc_type) NULLS NOT DISTINCT WHERE NOT is_deleted;

CREATE TABLE IF NOT EXISTS party (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE party ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS credit_days integer NOT NULL DEFAULT 0;
ALTER TABLE party ADD COLUMN IF NOT EXISTS credit_limit numeric;
ALTER TABLE party ADD COLUMN IF NOT EXISTS emirate_code text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS territory_id uuid;

CREATE TABLE IF NOT EXISTS payment_mode (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS account_id uuid;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS kind text;

CREATE TABLE IF NOT EXISTS pdc (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS amount numeric NOT NULL DEFAULT 0;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS direction text;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE pdc ADD COLUMN IF NOT EXISTS status text;

CREATE TABLE IF NOT EXISTS period_override (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS action text;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS doc_date date;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS fiscal_year_id uuid;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS reason text;
ALTER TABLE period_override ADD COLUMN IF NOT EXISTS user_id uuid;

CREATE TABLE IF NOT EXISTS project_center (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE project_center ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS role (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE role ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE role ADD COLUMN IF NOT EXISTS name text;

CREATE TABLE IF NOT EXISTS serial_unit (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS current_doc_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS provisional_sale boolean NOT NULL DEFAULT false;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS rack_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS serial_no text;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS sold_from_warehouse_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS sold_party_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS warehouse_id uuid;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS warranty_end date;
ALTER TABLE serial_unit ADD COLUMN IF NOT EXISTS warranty_start date;

CREATE TABLE IF NOT EXISTS stock_ledger (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS balance_qty numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS balance_value numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS cost_layer jsonb;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS doc_line_id uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS is_reversal boolean NOT NULL DEFAULT false;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS mavg_after numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS qty_in numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS qty_out numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS rack_id uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS rate numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT 1;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS value_delta numeric NOT NULL DEFAULT 0;
ALTER TABLE stock_ledger ADD COLUMN IF NOT EXISTS warehouse_id uuid;

CREATE TABLE IF NOT EXISTS tax_code (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS output_account uuid;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS rate numeric NOT NULL DEFAULT 0;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS vat_box_purchase smallint;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS vat_box_sale smallint;

CREATE TABLE IF NOT EXISTS uom (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE uom ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE uom ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS user_role (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE user_role ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE user_role ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE user_role ADD COLUMN IF NOT EXISTS role_id uuid;
ALTER TABLE user_role ADD COLUMN IF NOT EXISTS user_id uuid;

CREATE TABLE IF NOT EXISTS van_number_block (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS numbers text[];
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE van_number_block ADD COLUMN IF NOT EXISTS used text[] NOT NULL DEFAULT '{}';

CREATE TABLE IF NOT EXISTS vat_entry (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS direction text;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS emirate_code text;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS posted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS rcm_category_id uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS return_id uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS tax_code_id uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS taxable numeric NOT NULL DEFAULT 0;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS vat numeric NOT NULL DEFAULT 0;
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS vat201_box smallint;

CREATE TABLE IF NOT EXISTS vat_return (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS boxes jsonb;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS period text;
ALTER TABLE vat_return ADD COLUMN IF NOT EXISTS status text;

CREATE TABLE IF NOT EXISTS warehouse (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS allow_negative boolean NOT NULL DEFAULT false;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS code text;

CREATE TABLE IF NOT EXISTS workflow_definition (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS name text;

CREATE TABLE IF NOT EXISTS workflow_state (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS definition_id uuid;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS is_initial boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS is_terminal boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS sort_order integer NOT NULL DEFAULT 0;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS tone text;

CREATE TABLE IF NOT EXISTS workflow_transition (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS definition_id uuid;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS from_state_id uuid;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS permission_key text;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS requires_note boolean NOT NULL DEFAULT false;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS sort_order integer NOT NULL DEFAULT 0;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS to_state_id uuid;

CREATE TABLE IF NOT EXISTS year_end_close (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS fiscal_year_id uuid;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS retained_earnings_account_id uuid;
ALTER TABLE year_end_close ADD COLUMN IF NOT EXISTS status text;


-- The local calendar day as the SQL reads it: without a company the server's; for a company, the day in
-- that company's zone as the garage clock reads it (display.regional "timezone", Asia/Dubai when unset).
CREATE OR REPLACE FUNCTION talroria_local_today() RETURNS date LANGUAGE sql STABLE AS $$ SELECT CURRENT_DATE $$;
CREATE OR REPLACE FUNCTION talroria_local_today(company uuid) RETURNS date LANGUAGE sql STABLE AS $$
  SELECT (now() AT TIME ZONE COALESCE(
           (SELECT NULLIF(btrim(COALESCE(s.value->>'timezone', s.value->>'Timezone')), '') FROM app_setting s
            WHERE s.company_id = $1 AND s.key = 'display.regional' AND NOT s.is_deleted),
           'Asia/Dubai'))::date $$;

-- Unique keys the ON CONFLICT clauses name.
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_year_company_name ON fiscal_year (company_id, name);
CREATE UNIQUE INDEX IF NOT EXISTS ux_serial_unit_company_serial ON serial_unit (company_id, serial_no);
CREATE UNIQUE INDEX IF NOT EXISTS ux_doc_source_link_doc_source ON doc_source_link (doc_id, source_doc_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_item_company_code ON item (company_id, code);

