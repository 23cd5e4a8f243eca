namespace WelveLia.AI.Services.Intelligence.Scenario;
