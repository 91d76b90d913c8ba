-- Garage (workshop) schema: the tables Domain/Garage, Data/Garage and the garage seeders read and write.
-- Every statement is guarded (IF NOT EXISTS) so a table another part also creates is left as it is,
-- and the columns the garage code needs are added to it.

CREATE OR REPLACE FUNCTION uuid_generate_v7() RETURNS uuid LANGUAGE plpgsql VOLATILE AS $$
DECLARE
    b bytea := decode(lpad(to_hex((extract(epoch FROM clock_timestamp()) * 1000)::bigint), 12, '0'), 'hex')
               || substring(uuid_send(gen_random_uuid()) FROM 7 FOR 10);
BEGIN
    b := set_byte(b, 6, (get_byte(b, 6) & 15) | 112);
    b := set_byte(b, 8, (get_byte(b, 8) & 63) | 128);
    RETURN encode(b, 'hex')::uuid;
END $$;

-- ---- Job-card workflow (GarageSeeder) ----
CREATE TABLE IF NOT EXISTS workflow_definition (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    doc_type text NOT NULL,
    is_active boolean NOT NULL DEFAULT true,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS workflow_state (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    definition_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    sort_order int NOT NULL DEFAULT 0,
    is_initial boolean NOT NULL DEFAULT false,
    is_terminal boolean NOT NULL DEFAULT false,
    tone text,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS tone text;
CREATE TABLE IF NOT EXISTS workflow_transition (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    definition_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    from_state_id uuid NOT NULL,
    to_state_id uuid NOT NULL,
    permission_key text,
    requires_note boolean NOT NULL DEFAULT false,
    sort_order int NOT NULL DEFAULT 0,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);

-- ---- Vehicles and readings ----
CREATE TABLE IF NOT EXISTS garage_vehicle (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    code text,
    name text,
    asset_class text NOT NULL DEFAULT 'VEHICLE',
    ref_region text,
    ref_code text,
    primary_ref text,
    secondary_ref text,
    plate_display text,
    make text,
    model text,
    model_year smallint,
    colour text,
    party_id uuid,
    next_due_date date,
    next_due_reading numeric,
    extra jsonb NOT NULL DEFAULT '{}'::jsonb,
    is_active boolean NOT NULL DEFAULT true,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_vehicle_reading (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_vehicle_id uuid NOT NULL,
    doc_id uuid,
    garage_job_id uuid,
    reading_type text NOT NULL,
    reading_value numeric NOT NULL,
    phase text,
    read_at timestamptz NOT NULL DEFAULT now(),
    corrects_id uuid,
    is_void boolean NOT NULL DEFAULT false,
    note text,
    recorded_by uuid,
    idempotency_key text,
    payload_hash text,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);

-- ---- Checklist templates (GarageChecklistSeeder) ----
CREATE TABLE IF NOT EXISTS garage_checklist_template (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    code text NOT NULL,
    name text NOT NULL,
    name_ar text,
    checklist_type text NOT NULL,
    applies_to text NOT NULL DEFAULT 'ALL',
    vehicle_types text[] NOT NULL DEFAULT '{}',
    offer_mode text NOT NULL DEFAULT 'SUGGEST',
    current_version_no int NOT NULL DEFAULT 1,
    sort_order int NOT NULL DEFAULT 0,
    is_active boolean NOT NULL DEFAULT true,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_checklist_template_version (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_checklist_template_id uuid NOT NULL,
    version_no int NOT NULL,
    name text NOT NULL,
    name_ar text,
    checklist_type text NOT NULL,
    section_count int NOT NULL DEFAULT 0,
    item_count int NOT NULL DEFAULT 0,
    content_hash text NOT NULL,
    change_note text,
    saved_at timestamptz NOT NULL DEFAULT now(),
    saved_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_checklist_template_section (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_checklist_template_version_id uuid NOT NULL,
    sort int NOT NULL,
    name text NOT NULL,
    name_ar text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_checklist_template_item (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_checklist_template_version_id uuid NOT NULL,
    garage_checklist_template_section_id uuid NOT NULL,
    item_key uuid NOT NULL,
    sort int NOT NULL,
    text text NOT NULL,
    text_ar text,
    answer_type text NOT NULL,
    photos_allowed boolean NOT NULL DEFAULT true,
    hint text,
    hint_ar text,
    number_unit text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);

-- ---- Job checklists ----
CREATE TABLE IF NOT EXISTS garage_job_checklist (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    branch_id uuid,
    garage_job_id uuid NOT NULL,
    garage_vehicle_id uuid,
    checklist_type text NOT NULL,
    checklist_no text,
    status text NOT NULL DEFAULT 'DRAFT',
    garage_checklist_template_id uuid,
    garage_checklist_template_version_id uuid,
    template_name text,
    template_name_ar text,
    version_no int,
    done_by_employee_id uuid,
    checked_by_employee_id uuid,
    checked_at timestamptz,
    started_at timestamptz,
    started_by uuid,
    completed_at timestamptz,
    completed_by uuid,
    outcome text,
    skipped_at timestamptz,
    skipped_by uuid,
    skip_reason text,
    customer_saw_photos boolean NOT NULL DEFAULT false,
    note text,
    customer_signature_attachment_id uuid,
    signer_name text,
    signed_at timestamptz,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_job_checklist_item (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_job_checklist_id uuid NOT NULL,
    garage_checklist_template_item_id uuid,
    item_key uuid,
    line_no int NOT NULL DEFAULT 0,
    section_sort int NOT NULL DEFAULT 0,
    section_name text,
    section_name_ar text,
    text text NOT NULL,
    text_ar text,
    answer_type text NOT NULL,
    photos_allowed boolean NOT NULL DEFAULT true,
    hint text,
    hint_ar text,
    number_unit text,
    is_extra boolean NOT NULL DEFAULT false,
    garage_line_keys uuid[],
    added_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_job_checklist_answer (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_job_checklist_id uuid NOT NULL,
    garage_job_checklist_item_id uuid NOT NULL,
    answer_code text,
    answer_text text,
    answer_number numeric,
    remarks text,
    is_cleared boolean NOT NULL DEFAULT false,
    batch_key text,
    recorded_at timestamptz NOT NULL DEFAULT clock_timestamp(),
    recorded_by uuid,
    idempotency_key text,
    payload_hash text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_job_checklist_photo (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_job_checklist_id uuid NOT NULL,
    garage_job_checklist_item_id uuid,
    doc_attachment_id uuid NOT NULL,
    caption text,
    sort int NOT NULL DEFAULT 0,
    uploaded_by uuid,
    idempotency_key text,
    payload_hash text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
ALTER TABLE IF EXISTS doc_attachment ADD COLUMN IF NOT EXISTS garage_kind text;
ALTER TABLE IF EXISTS doc_attachment ADD COLUMN IF NOT EXISTS garage_line_key uuid;

-- ---- Workshop: technicians, work log, attendance ----
CREATE TABLE IF NOT EXISTS garage_technician (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    employee_id uuid,
    skill text,
    cost_rate numeric,
    mobile text,
    is_active boolean NOT NULL DEFAULT true,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_work_event (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    branch_id uuid,
    garage_job_id uuid NOT NULL,
    kind text NOT NULL,
    garage_technician_id uuid,
    garage_line_key uuid,
    ref_doc_id uuid,
    voids_id uuid,
    est_hours numeric,
    occurred_at timestamptz NOT NULL DEFAULT clock_timestamp(),
    recorded_at timestamptz NOT NULL DEFAULT clock_timestamp(),
    is_manual boolean NOT NULL DEFAULT false,
    note text,
    recorded_by uuid,
    idempotency_key text,
    payload_hash text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_attendance_event (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    employee_id uuid NOT NULL,
    kind text NOT NULL,
    occurred_at timestamptz NOT NULL,
    recorded_at timestamptz NOT NULL DEFAULT clock_timestamp(),
    recorded_by uuid,
    source text,
    is_manual boolean NOT NULL DEFAULT false,
    is_offline boolean NOT NULL DEFAULT false,
    reason text,
    voids_event_id uuid,
    lat numeric,
    lng numeric,
    accuracy_m numeric,
    distance_m numeric,
    away_from_site boolean NOT NULL DEFAULT false,
    no_location boolean NOT NULL DEFAULT false,
    device text,
    idempotency_key text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);

-- ---- Imports and legacy history ----
CREATE TABLE IF NOT EXISTS garage_import_batch (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    batch_no int NOT NULL,
    source_scope text,
    cutover_date date,
    fiscal_year_code text,
    default_plate_region text,
    target_warehouse_id uuid,
    currency text,
    currency_confirmed boolean NOT NULL DEFAULT false,
    status text NOT NULL DEFAULT 'DRAFT',
    note text NOT NULL DEFAULT '',
    accept_count_mismatch boolean NOT NULL DEFAULT false,
    manifest jsonb NOT NULL DEFAULT '{}'::jsonb,
    check_hash text,
    summary jsonb NOT NULL DEFAULT '{}'::jsonb,
    checked_at timestamptz,
    apply_started_at timestamptz,
    applied_at timestamptz,
    applied_by uuid,
    apply_phase text,
    has_errors boolean NOT NULL DEFAULT false,
    rolled_back_at timestamptz,
    rollback_reason text NOT NULL DEFAULT '',
    payload_cleared_at timestamptz,
    idempotency_key text,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL DEFAULT 1,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_import_row (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    batch_id uuid NOT NULL,
    entity_type text NOT NULL,
    row_no int NOT NULL,
    source_key text NOT NULL DEFAULT '',
    payload jsonb,
    content_hash text NOT NULL DEFAULT '',
    action text,
    reason_code text,
    reason_text text,
    warnings text[],
    merge_row_no int,
    match_table text,
    match_id uuid,
    match_basis text,
    decision text,
    target_table text,
    target_id uuid,
    created_refs jsonb NOT NULL DEFAULT '[]'::jsonb,
    status text NOT NULL DEFAULT 'STAGED',
    error_code text,
    error_text text,
    rollback_note text,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid,
    UNIQUE (batch_id, entity_type, row_no)
);
CREATE TABLE IF NOT EXISTS garage_import_map (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    source_system text NOT NULL,
    source_scope text NOT NULL,
    entity_type text NOT NULL,
    source_key text NOT NULL,
    target_table text NOT NULL,
    target_id uuid NOT NULL,
    outcome text NOT NULL,
    batch_id uuid,
    last_batch_id uuid,
    content_hash text NOT NULL DEFAULT '',
    status text NOT NULL DEFAULT 'ACTIVE',
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid,
    UNIQUE (company_id, source_system, source_scope, entity_type, source_key)
);
CREATE TABLE IF NOT EXISTS garage_history_legacy (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_import_batch_id uuid,
    source_scope text,
    source_key text,
    legacy_no text NOT NULL,
    visit_date date NOT NULL,
    vehicle_in_at timestamptz,
    delivered_at timestamptz,
    garage_vehicle_id uuid,
    plate_display text,
    party_id uuid,
    party_name text,
    insurer_party_id uuid,
    insurer_name text,
    claim_no text,
    lpo_no text,
    police_report text,
    advisor_name text,
    odometer numeric,
    fuel_text text,
    complaints text,
    recommendations text,
    work_summary text,
    old_status text,
    state_group text,
    is_repeat_work boolean NOT NULL DEFAULT false,
    on_hold boolean NOT NULL DEFAULT false,
    vehicle_in_garage boolean NOT NULL DEFAULT false,
    invoice_nos text,
    currency text,
    amount_net numeric,
    amount_vat numeric,
    amount_total numeric,
    estimated_amount numeric,
    approved_amount numeric,
    payment_status text,
    rolled_back_at timestamptz,
    rolled_back_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);
CREATE TABLE IF NOT EXISTS garage_history_legacy_line (
    id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    company_id uuid NOT NULL,
    garage_history_legacy_id uuid NOT NULL,
    line_no int NOT NULL,
    line_source text,
    item_type text,
    description text,
    qty numeric,
    rate numeric,
    amount numeric,
    is_deleted boolean NOT NULL DEFAULT false,
    created_at timestamptz NOT NULL DEFAULT now(),
    updated_at timestamptz NOT NULL DEFAULT now(),
    updated_by uuid
);

-- ---- Tables and columns the garage SQL reads and writes that the core schema does not carry ----
CREATE TABLE IF NOT EXISTS employee (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_booking (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_line_approval (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_job_estimate (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_release (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_estimate_revision (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_estimate_revision_line (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS item_brand (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS doc_attachment (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_job_line_payer (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_customer_contact (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS garage_job_estimate_text (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS price_list_rate (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS designation (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS share_log (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
CREATE TABLE IF NOT EXISTS price_list (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE doc ADD COLUMN IF NOT EXISTS garage_vehicle_id uuid;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT 1;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS asset_id uuid;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS updated_at timestamptz;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE job_center ADD COLUMN IF NOT EXISTS parent_id uuid;
ALTER TABLE item ADD COLUMN IF NOT EXISTS extra jsonb NOT NULL DEFAULT '{}'::jsonb;
ALTER TABLE item ADD COLUMN IF NOT EXISTS reorder_level numeric;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS claim_no text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_invoice_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT 1;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS insurer_invoice_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_item_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS lpo_no text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS policy_no text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_vat numeric;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_gross numeric;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS accident_date date;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_vat_mode text;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_amount numeric;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_tax_code_id uuid;
ALTER TABLE garage_insurance_claim ADD COLUMN IF NOT EXISTS excess_rounding numeric;
ALTER TABLE audit_log ADD COLUMN IF NOT EXISTS at timestamptz;
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS acted_at timestamptz DEFAULT now();
ALTER TABLE doc_workflow_history ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS type text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS mobile text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE party ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE party ADD COLUMN IF NOT EXISTS garage_is_insurer boolean NOT NULL DEFAULT false;
ALTER TABLE party ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS phone text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS extra jsonb NOT NULL DEFAULT '{}'::jsonb;
ALTER TABLE party ADD COLUMN IF NOT EXISTS trn text;
ALTER TABLE party ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS garage_line_hash text;
ALTER TABLE doc_line ADD COLUMN IF NOT EXISTS garage_line_key uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS default_vat_code_id uuid;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE item_group ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE company ADD COLUMN IF NOT EXISTS country text DEFAULT 'AE';
ALTER TABLE doc_payment ADD COLUMN IF NOT EXISTS pdc_due_date date;
ALTER TABLE garage_technician ADD COLUMN IF NOT EXISTS photo text;
ALTER TABLE garage_job_checklist ADD COLUMN IF NOT EXISTS reopen_count int NOT NULL DEFAULT 0;
ALTER TABLE garage_import_map ADD COLUMN IF NOT EXISTS rolled_back_at timestamptz;
ALTER TABLE garage_import_map ADD COLUMN IF NOT EXISTS rolled_back_by uuid;
ALTER TABLE garage_import_batch ADD COLUMN IF NOT EXISTS rolled_back_by uuid;
ALTER TABLE account ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE workflow_definition ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS app_user_id uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS designation_id uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS name_ar text;
ALTER TABLE employee ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS garage_vehicle_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS status text DEFAULT 'NEW';
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS starts_at timestamptz;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS converted_job_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS customer_name text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS plate text;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS advisor_id uuid;
ALTER TABLE garage_booking ADD COLUMN IF NOT EXISTS booking_no text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS revision_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS evidence_attachment_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS evidence_doc_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS decision text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS garage_line_key uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS recorded_by uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS recorded_at timestamptz;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS batch_key text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS basis text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS approver_name text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS description text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS approver_phone text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS qty numeric;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS channel text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS uom_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS rate numeric;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS disc_pct numeric;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS line_total numeric;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS tax_code_id uuid;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS garage_line_hash text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS vat_amt numeric;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS decided_at timestamptz;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS idempotency_key text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS payload_hash text;
ALTER TABLE garage_line_approval ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS est_no text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS approved_job_no text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS approver_name text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS approver_phone text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS channel text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS decided_at timestamptz;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS decided_by uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS decline_reason text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS evidence_attachment_id uuid;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS idempotency_key text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS lpo_date date;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS lpo_no text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS payload_hash text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS result text;
ALTER TABLE garage_job_estimate ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT 1;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS released_at timestamptz DEFAULT now();
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS gate_pass_no text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS is_override boolean NOT NULL DEFAULT false;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS revokes_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS branch_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS issued_at timestamptz;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS issued_by uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS reason text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS released_by uuid;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS released_to_name text;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS revision_no int;
ALTER TABLE garage_release ADD COLUMN IF NOT EXISTS job_center_id uuid;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS revision_no int;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS issued_at timestamptz;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS issued_by uuid;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS basis text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS reason text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS source_quote_id uuid;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS job_doc_no text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS job_amend_seq int;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS currency text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS fx_rate numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS line_count int;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS total_taxable numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS total_vat numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS total_incl_vat numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS prior_approved_incl_vat numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS running_incl_vat numeric;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS valid_until date;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS payload_hash text;
ALTER TABLE garage_estimate_revision ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS revision_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS garage_line_key uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS doc_line_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS garage_line_hash text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS change_kind text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS line_no int;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS item_code text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS description text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS qty numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS uom_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS uom_code text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS rate numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS disc_pct numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS disc_amt numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS tax_code_id uuid;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS tax_code text;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS taxable numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS vat_amt numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS line_total numeric;
ALTER TABLE garage_estimate_revision_line ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS doc_id uuid;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS garage_kind text;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS filename text;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS mime text;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS bytes bytea;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS uploaded_by uuid;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS uploaded_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS garage_line_key uuid;
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE doc_attachment ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS line_key uuid;
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE garage_job_line_payer ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS party_id uuid;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS is_primary boolean NOT NULL DEFAULT false;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS role text;
ALTER TABLE garage_customer_contact ADD COLUMN IF NOT EXISTS mobile text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS garage_job_id uuid;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS attention_contact_id uuid;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS attention_name text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS attention_designation text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS attention_phone text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS introduction text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS scope_of_work text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS terms text;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS show_stamp boolean NOT NULL DEFAULT true;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS show_signature boolean NOT NULL DEFAULT true;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS show_customer_signature boolean NOT NULL DEFAULT false;
ALTER TABLE garage_job_estimate_text ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE workflow_state ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE designation ADD COLUMN IF NOT EXISTS title text;
ALTER TABLE workflow_transition ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS entity_type text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS entity_id uuid;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS status text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS channel text;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS sent_at timestamptz;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS created_by uuid;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE share_log ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS price_list_id uuid;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- item.base_uom holds the uom row's id: the garage SQL joins uom u ON u.id = i.base_uom.
DO $$
BEGIN
    IF (SELECT data_type FROM information_schema.columns
        WHERE table_schema = current_schema() AND table_name = 'item' AND column_name = 'base_uom') = 'text' THEN
        ALTER TABLE item ALTER COLUMN base_uom TYPE uuid USING NULLIF(base_uom, '')::uuid;
    END IF;
END $$;

-- Garage rows carry row_version for the optimistic checks: every update takes a fresh one (as the core tables do).
DO $$
DECLARE t text;
BEGIN
    FOR t IN SELECT c.table_name FROM information_schema.columns c
             WHERE c.table_schema = current_schema() AND c.table_name LIKE 'garage\_%' AND c.column_name = 'row_version'
               AND EXISTS (SELECT 1 FROM information_schema.columns u
                           WHERE u.table_schema = c.table_schema AND u.table_name = c.table_name AND u.column_name = 'updated_at')
    LOOP
        EXECUTE format('DROP TRIGGER IF EXISTS trg_%1$s_touch ON %1$I', t);
        EXECUTE format('CREATE TRIGGER trg_%1$s_touch BEFORE UPDATE ON %1$I FOR EACH ROW EXECUTE FUNCTION talroria_touch_row()', t);
    END LOOP;
END $$;

-- The checklist print carries the company name in both languages.
ALTER TABLE company ADD COLUMN IF NOT EXISTS name_ar text;
