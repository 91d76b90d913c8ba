-- Api (employees, leave and payroll):
-- tables the Api handlers read and write and no earlier migration creates. Columns are the ones their SQL names;
-- types follow the names, casts and C# parameters (ids uuid, amounts numeric, *_at timestamptz,
-- *_date date, flags boolean, anything else text). A unique index stands where an ON CONFLICT names its columns.


-- department: Api/EmployeesApi.cs, Api/ReportsApi.7.2.cs, Api/ReportsApi.8.cs.
CREATE TABLE IF NOT EXISTS department (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  name_ar text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- employee_advance: Api/PayrollApi.2.cs, Api/HrApi.cs, Api/PayrollApi.cs.
CREATE TABLE IF NOT EXISTS employee_advance (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  employee_id uuid,
  amount numeric DEFAULT 0,
  balance numeric DEFAULT 0,
  advance_date date,
  doc_id uuid,
  paid_via text,
  reason text,
  recovery_start date,
  monthly_recovery numeric DEFAULT 0,
  installments integer,
  paused_until date,
  settled_at timestamptz,
  settle_doc_id uuid,
  kind text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- employee_advance_recovery: Api/HrApi.cs, Api/PayrollApi.cs.
CREATE TABLE IF NOT EXISTS employee_advance_recovery (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  advance_id uuid,
  kind text,
  doc_id uuid,
  amount numeric DEFAULT 0,
  note text,
  period text,
  run_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- employee_leave_adjust: Api/HrApi.cs.
CREATE TABLE IF NOT EXISTS employee_leave_adjust (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  employee_id uuid,
  leave_type_id uuid,
  days integer,
  year integer,
  note text,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- employee_pay_head: Api/HrApi.cs, Api/HrPayroll.cs.
CREATE TABLE IF NOT EXISTS employee_pay_head (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  pay_head_id uuid,
  value numeric,
  effective_from date,
  effective_to date,
  note text,
  employee_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- hr_pay_head: Api/HrApi.cs, Api/HrPayroll.cs.
CREATE TABLE IF NOT EXISTS hr_pay_head (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  name_ar text,
  kind text,
  sort_order integer,
  is_builtin boolean NOT NULL DEFAULT false,
  calc text,
  default_value numeric DEFAULT 0,
  account_code text,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- leave_request: Api/HrApi.cs, Api/HrPayroll.cs.
CREATE TABLE IF NOT EXISTS leave_request (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  employee_id uuid,
  leave_type_id uuid,
  from_date date,
  to_date date,
  days integer,
  status text DEFAULT 'PENDING',
  reason text,
  decision_note text,
  decided_by uuid,
  decided_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- leave_type: Api/HrApi.cs, Api/HrPayroll.cs.
CREATE TABLE IF NOT EXISTS leave_type (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  code text,
  name text,
  name_ar text,
  is_paid boolean NOT NULL DEFAULT false,
  days_per_year numeric DEFAULT 0,
  pro_rata boolean NOT NULL DEFAULT false,
  eligible_after_months integer,
  sort_order integer,
  is_builtin boolean NOT NULL DEFAULT false,
  is_active boolean NOT NULL DEFAULT true,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- payroll_adjustment: Api/HrApi.cs, Api/HrPayroll.cs, Api/PayrollApi.cs.
CREATE TABLE IF NOT EXISTS payroll_adjustment (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  employee_id uuid,
  pay_head_id uuid,
  period text,
  kind text,
  qty numeric DEFAULT 0,
  rate numeric DEFAULT 0,
  amount numeric DEFAULT 0,
  reason text,
  applied_run_id uuid,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid,
  row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq')
);

-- payroll_run: Api/PayrollApi.2.cs, Api/PayrollApi.cs, Api/ReportsApi.13.cs.
CREATE TABLE IF NOT EXISTS payroll_run (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  branch_id uuid,
  period text,
  status text,
  totals jsonb,
  approved_by uuid,
  approved_at timestamptz,
  approval_doc_id uuid,
  payment_doc_id uuid,
  paid_by uuid,
  paid_at timestamptz,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);

-- payslip: Api/PayrollApi.cs, Api/PayrollApi.2.cs, Api/ReportsApi.13.cs.
CREATE TABLE IF NOT EXISTS payslip (
  id uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  company_id uuid,
  run_id uuid,
  wps_included boolean NOT NULL DEFAULT false,
  employee_id uuid,
  lines jsonb,
  net numeric DEFAULT 0,
  gross numeric DEFAULT 0,
  deductions numeric DEFAULT 0,
  is_deleted boolean NOT NULL DEFAULT false,
  created_at timestamptz NOT NULL DEFAULT now(),
  updated_at timestamptz NOT NULL DEFAULT now(),
  updated_by uuid
);
