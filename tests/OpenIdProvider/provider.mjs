// Starts npm's oauth2-mock-server, an OpenID Connect provider for tests, for the server's OpenID sign-in test: over HTTPS
// with the given certificate and key on a free port of 127.0.0.1, its id tokens carrying the given name and e-mail
// claims. Usage: node provider.mjs <cert.pem> <key.pem> <name> <email>; prints its port once it listens (it names itself
// https://localhost:<port> as issuer).
import { OAuth2Server } from 'oauth2-mock-server';

const [cert, key, name, email] = process.argv.slice(2);
const server = new OAuth2Server(key, cert);
await server.issuer.keys.generate('RS256');
server.service.on('beforeTokenSigning', (token) => Object.assign(token.payload, { name, email }));
await server.start(0, '127.0.0.1');
console.log(server.address().port);
