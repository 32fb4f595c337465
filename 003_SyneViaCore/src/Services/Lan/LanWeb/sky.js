// Cielo de día o de noche según la hora local.
{
  const hour = new Date().getHours();
  document.documentElement.className = hour >= 7 && hour < 20 ? 'day' : 'night';
}
