-- Sine
return math.sin(2 * math.pi * x)
