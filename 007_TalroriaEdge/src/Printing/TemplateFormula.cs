namespace Talroria.Edge.Printing
{
    /// <summary>
    /// Thin wrapper that delegates to <see cref="TemplateExpr"/>.
    /// </summary>
    public static class TemplateFormula
    {
        /// <summary>
        /// Always passes null as the third argument; callers cannot supply one here.
        /// </summary>
        public static string Eval(string formula, TemplateData data)
            => TemplateExpr.Eval(formula, data, null);
    }
}
