-- The standard chart of accounts every company starts with: the six group accounts the code builds
-- under (PostingEngine and PettyCashApi look up groups '1', '2', '4' and '6'), one ledger for each
-- account_type the posting engine resolves (GlMapper: Cash, Bank, Receivable, Payable, Sales, ...),
-- and every ledger code the built-in postings use as fixed (MasterCodeRegistry.LockedLedgerCodes,
-- PayrollApi, HrApi, PettyCashApi, PdcApi, PosCashApi, GarageCardSettlementApi, GarageDayCloseApi,
-- GarageWorkshopSettings). 1100 is the bank account: payroll payments, PDC clearing and the garage
-- settlements use it so; trade receivables are 1200, the PDC receivable control.
-- The rows are system rows, so a data reset keeps them. Codes already present are left alone.

INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)
SELECT c.id, g.code, g.name, g.name_ar, NULL, g.root, true, NULL, true, true
FROM company c
CROSS JOIN (VALUES
  ('1', 'Assets', 'الأصول', 'ASSET'),
  ('2', 'Liabilities', 'الخصوم', 'LIABILITY'),
  ('3', 'Equity', 'حقوق الملكية', 'EQUITY'),
  ('4', 'Income', 'الإيرادات', 'INCOME'),
  ('5', 'Cost of Sales', 'تكلفة المبيعات', 'EXPENSE'),
  ('6', 'Expenses', 'المصروفات', 'EXPENSE')
) AS g(code, name, name_ar, root)
WHERE NOT c.is_deleted
ON CONFLICT (company_id, code) DO NOTHING;

INSERT INTO account (company_id, code, name, name_ar, parent_id, root, is_group, account_type, is_system, is_active)
SELECT c.id, l.code, l.name, l.name_ar, p.id, p.root, false, l.account_type, true, true
FROM company c
CROSS JOIN (VALUES
  ('1', '1000', 'Cash in Hand', 'النقدية بالصندوق', 'Cash'),
  ('1', '1010', 'Cash Float', 'عهدة نقدية', 'Cash'),
  ('1', '1020', 'Cash in Transit', 'نقدية بالطريق', 'CashInTransit'),
  ('1', '1100', 'Bank', 'البنك', 'Bank'),
  ('1', '1110', 'Card Clearing', 'تسويات البطاقات', NULL),
  ('1', '1130', 'Card Chargebacks Receivable', 'مطالبات استرداد البطاقات', NULL),
  ('1', '1160', 'Card Acquirer Reserve', 'احتياطي محصل البطاقات', NULL),
  ('1', '1200', 'Trade Receivables', 'الذمم المدينة', 'Receivable'),
  ('1', '1210', 'PDC Received', 'شيكات مؤجلة مستلمة', 'PdcReceivable'),
  ('1', '1300', 'Inventory', 'المخزون', 'Inventory'),
  ('1', '1400', 'VAT Input', 'ضريبة المدخلات', 'VatInput'),
  ('1', '1450', 'Supplier Advances', 'دفعات مقدمة للموردين', 'SupplierAdvance'),
  ('1', '1460', 'Employee Advances', 'سلف الموظفين', 'EmployeeAdvance'),
  ('1', '1465', 'Commission Advances', 'سلف العمولات', NULL),
  ('1', '1500', 'Fixed Assets', 'الأصول الثابتة', 'FixedAsset'),
  ('1', '1510', 'Accumulated Depreciation', 'مجمع الإهلاك', 'AccumDep'),
  ('2', '2100', 'Trade Payables', 'الذمم الدائنة', 'Payable'),
  ('2', '2110', 'PDC Issued', 'شيكات مؤجلة صادرة', 'PdcPayable'),
  ('2', '2200', 'VAT Output', 'ضريبة المخرجات', 'VatOutput'),
  ('2', '2300', 'Customer Advances', 'دفعات مقدمة من العملاء', 'CustomerAdvance'),
  ('2', '2350', 'Stage Billing', 'فواتير المراحل', 'StageBilling'),
  ('2', '2400', 'Accrued Expenses', 'مصروفات مستحقة', NULL),
  ('2', '2410', 'Commission Payable', 'عمولات مستحقة', NULL),
  ('2', '2420', 'Unidentified Card Receipts', 'مقبوضات بطاقات غير محددة', NULL),
  ('2', '2450', 'Tips Payable', 'إكراميات مستحقة', 'TipsPayable'),
  ('2', '2500', 'Salaries Payable', 'رواتب مستحقة', 'Payroll'),
  ('2', '2600', 'Goods Received Not Invoiced', 'بضاعة مستلمة لم تصل فواتيرها', 'GoodsReceivedNotInvoiced'),
  ('3', '3000', 'Capital', 'رأس المال', 'Equity'),
  ('3', '3100', 'Owner''s Drawings', 'مسحوبات المالك', NULL),
  ('3', '3200', 'Retained Earnings', 'الأرباح المحتجزة', 'RetainedEarnings'),
  ('3', '3900', 'Opening Balance Equity', 'أرصدة افتتاحية', 'OpeningBalance'),
  ('4', '4000', 'Sales', 'المبيعات', 'Sales'),
  ('4', '4010', 'Sales Returns', 'مردودات المبيعات', 'SalesReturns'),
  ('4', '4100', 'Discount Received', 'خصم مكتسب', 'DiscountReceived'),
  ('4', '4900', 'Other Income', 'إيرادات أخرى', 'OtherIncome'),
  ('4', '4910', 'Exchange Gain/Loss', 'أرباح وخسائر فروق العملة', 'RealizedFxGainLoss'),
  ('4', '4920', 'Rounding Difference', 'فروق التقريب', 'RoundingDiff'),
  ('4', '4940', 'Gain/Loss on Disposal of Fixed Assets', 'أرباح وخسائر بيع الأصول الثابتة', 'AssetDisposalGainLoss'),
  ('5', '5000', 'Cost of Goods Sold', 'تكلفة البضاعة المباعة', 'COGS'),
  ('6', '5910', 'Cash Short & Over', 'عجز وزيادة النقدية', 'CashShortage'),
  ('6', '6000', 'General Expenses', 'مصروفات عامة', 'Expense'),
  ('6', '6100', 'Salaries and Wages', 'الرواتب والأجور', NULL),
  ('6', '6120', 'Sales Commission Expense', 'مصروف عمولات المبيعات', NULL),
  ('6', '6200', 'Discount Allowed', 'خصم مسموح به', 'DiscountAllowed'),
  ('6', '6300', 'Depreciation Expense', 'مصروف الإهلاك', NULL),
  ('6', '6500', 'Bank Charges', 'مصروفات بنكية', NULL),
  ('6', '6505', 'Merchant Fees', 'رسوم التجار', NULL),
  ('6', '6800', 'Warranty Expense', 'مصروف الضمان', NULL),
  ('6', '6900', 'Miscellaneous Expenses', 'مصروفات متنوعة', NULL),
  ('6', '6905', 'Card Settlement Differences', 'فروق تسويات البطاقات', NULL),
  ('6', '6910', 'Card Chargeback Losses', 'خسائر استرداد البطاقات', NULL)
) AS l(parent_code, code, name, name_ar, account_type)
JOIN account p ON p.company_id = c.id AND p.code = l.parent_code AND p.is_group AND NOT p.is_deleted
WHERE NOT c.is_deleted
ON CONFLICT (company_id, code) DO NOTHING;
