namespace IxnoLia.UI.Controls.Payment.ViewModel
{
    /// <summary>A secret question the user may choose, by its ID.</summary>
    public class SecretQuestionVM
    {
        public string Id { get; set; }
    }
}
