// Stand-in for the cloud service, which can't be had here: sign-in, configuration, policy, notes and the
// notification registration over HTTP, and the Service Bus topic that carries server notices over AMQP (rhea).
// It serves the URLs that src/branding.json names; its AMQP address is its own setting (STUB_AMQP_HOST,
// STUB_AMQP_PORT), and its TLS key and certificate are read from STUB_CERT_DIR (stubs/run.sh makes them).
// Besides the calls the library makes it takes the administrator's side for tests and tries: a POST of
// {username, policy} to the policy URL, and of {username, message} (a notice to the user's subscriptions) or
// {username, error} (the user's subscriptions end with that error) to the notification URL.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const rhea = require('rhea');

const branding = JSON.parse(fs.readFileSync(path.join(__dirname, '..', 'src', 'branding.json'), 'utf8'));
const amqpHost = process.env.STUB_AMQP_HOST || '127.0.0.1';
const amqpPort = Number(process.env.STUB_AMQP_PORT || 5671);
const certDir = process.env.STUB_CERT_DIR || path.join(__dirname, '.cert');
const topic = 'notices';
const tokenTtl = 3600;
const sasKey = crypto.randomBytes(32);

const tokens = new Map();        // access token -> user
const userTokens = new Map();    // user -> that user's newest access token
const records = { config: new Map(), notes: new Map(), policy: new Map() }; // user -> last stored record
const subscriptions = new Map(); // subscription name -> { user, queue, inflight, link }
let sequence = 0;

function sign(resource, expiry) {
    return crypto.createHmac('sha256', sasKey).update(resource + '\n' + expiry).digest('base64');
}

function sasToken(resource) {
    const expiry = Math.floor(Date.now() / 1000) + tokenTtl;
    return `SharedAccessSignature sr=${encodeURIComponent(resource)}&sig=${encodeURIComponent(sign(resource, expiry))}&se=${expiry}&skn=stand-in`;
}

function sasIsValid(sas, name) {
    const fields = new URLSearchParams(String(sas).replace(/^SharedAccessSignature /, ''));
    const resource = fields.get('sr') || '';
    return fields.get('sig') === sign(resource, fields.get('se')) && Number(fields.get('se')) > Date.now() / 1000
        && String(name).toLowerCase().startsWith(resource.toLowerCase());
}

function notify(user, body) {
    for (const sub of subscriptions.values()) {
        if (sub.user === user) {
            sub.queue.push(body);
            deliver(sub);
        }
    }
}

// One message at a time, so that they arrive in order even when the client gives one back.
function deliver(sub) {
    if (sub.link && sub.link.sendable() && sub.queue.length && !sub.inflight.size) {
        const body = sub.queue.shift();
        const annotations = { 'x-opt-sequence-number': rhea.types.wrap_long(++sequence), 'x-opt-locked-until': new Date(Date.now() + 60000) };
        sub.inflight.set(sub.link.send({ body, message_annotations: annotations }, crypto.randomBytes(16)), body);
    }
}

function requeue(sub) {
    sub.queue.unshift(...sub.inflight.values());
    sub.inflight.clear();
    sub.link = null;
}

function record(kind, notice) {
    return (req, body, user) => {
        if (!user) return [401];
        if (req.method === 'GET') return [200, { record: records[kind].get(user) ?? null }];
        records[kind].set(user, body);
        if (notice) notify(user, notice);
        return [200, {}];
    };
}

const handlers = {
    CloudServicesLoginUrlString: (req, body) => {
        if (!body.username || !body.password) return [401];
        const token = crypto.randomBytes(24).toString('hex');
        tokens.delete(userTokens.get(body.username));
        tokens.set(token, body.username);
        userTokens.set(body.username, token);
        return [200, { access_token: token }];
    },
    CloudServicesConfigurationUrlString: record('config', 'ConfigurationChanged'),
    CloudServicesNotesUrlString: record('notes'),
    CloudServicesPolicyUrlString: (req, body, user) => {
        if (req.method === 'POST') {
            records.policy.set(body.username, body.policy);
            notify(body.username, 'PolicyChanged');
            return [200, {}];
        }
        return user ? [200, { policy: records.policy.get(user) ?? null }] : [401];
    },
    CloudServicesNotificationUrlString: (req, body, user) => {
        if (body.username) {
            if (body.message) notify(body.username, body.message);
            for (const [name, sub] of subscriptions) {
                if (!body.error || sub.user !== body.username) continue;
                subscriptions.delete(name);
                if (sub.link) sub.link.close({ condition: 'amqp:not-found', description: body.error });
            }
            return [200, {}];
        }
        if (!user || !body.registration_id) return [401];
        const name = body.registration_id;
        subscriptions.set(name, { user, queue: [], inflight: new Map(), link: null });
        const registration = {
            connection_url: `sb://${amqpHost}:${amqpPort}/`, topic_name: topic, subscription_name: name,
            sas_token: sasToken(`sb://${amqpHost}/${topic}/Subscriptions/${name}`), token_ttl: tokenTtl
        };
        return [200, { type: 'registration', title: `${body.platform} registered`, registration }];
    }
};

const routes = new Map(Object.entries(branding).map(([key, url]) => [new URL(url).pathname, handlers[key]]));
const listenUrl = new URL(branding.CloudServicesLoginUrlString);
http.createServer((req, res) => {
    let text = '';
    req.on('data', chunk => text += chunk);
    req.on('end', () => {
        const handler = routes.get(new URL(req.url, listenUrl).pathname);
        const token = (/^Bearer (.+)$/.exec(req.headers.authorization || '') || [])[1];
        let answer;
        try {
            answer = handler ? handler(req, text ? JSON.parse(text) : {}, tokens.get(token)) : [404];
        } catch (e) {
            answer = [400];
        }
        res.writeHead(answer[0], { 'Content-Type': 'application/json' });
        res.end(answer[1] === undefined ? '' : JSON.stringify(answer[1]));
    });
}).listen(Number(listenUrl.port), listenUrl.hostname);

const container = rhea.create_container({ id: 'cloud-stand-in' });
container.sasl_server_mechanisms.enable_anonymous();
container.sasl_server_mechanisms.MSSBCBS = container.sasl_server_mechanisms.ANONYMOUS;
container.on('receiver_open', ctx => ctx.receiver.set_target({ address: ctx.receiver.target.address }));
container.on('sender_open', ctx => {
    const address = ctx.sender.source.address;
    if (address === '$cbs') {
        ctx.connection.cbs = ctx.sender;
        ctx.sender.set_source({ address });
        return;
    }
    const match = new RegExp(`^${topic}/subscriptions/(.+)$`, 'i').exec(address);
    const sub = match && subscriptions.get(match[1]);
    if (!sub || !(ctx.connection.authorised || []).includes(`sb://${amqpHost}/${address}`.toLowerCase())) {
        ctx.sender.close(sub ? { condition: 'amqp:unauthorized-access', description: `no valid token for ${address}` }
            : { condition: 'amqp:not-found', description: `no subscription ${address}` });
        return;
    }
    ctx.sender.set_source({ address });
    requeue(sub);
    sub.link = ctx.sender;
    ctx.sender.subscription = sub;
    deliver(sub);
});
container.on('message', ctx => {
    const request = ctx.message;
    const properties = request.application_properties || {};
    const valid = properties.operation === 'put-token' && sasIsValid(request.body, properties.name)
        && subscriptions.has(String(properties.name).split('/').pop());
    if (valid) (ctx.connection.authorised = ctx.connection.authorised || []).push(String(properties.name).toLowerCase());
    ctx.connection.cbs.send({
        to: request.reply_to, correlation_id: request.message_id,
        application_properties: { 'status-code': rhea.types.wrap_int(valid ? 200 : 401), 'status-description': valid ? 'OK' : 'Unauthorized' }
    });
});
container.on('sendable', ctx => ctx.sender.subscription && deliver(ctx.sender.subscription));
// The client settles second: each outcome it sends is settled here, so that its completion goes through.
container.on('accepted', ctx => {
    ctx.delivery.update(true, rhea.message.accepted().described());
    const sub = ctx.sender.subscription;
    if (sub && sub.inflight.delete(ctx.delivery)) deliver(sub);
});
container.on('released', ctx => {
    ctx.delivery.update(true, rhea.message.released().described());
    const sub = ctx.sender.subscription;
    if (sub && sub.inflight.has(ctx.delivery)) {
        sub.queue.unshift(sub.inflight.get(ctx.delivery));
        sub.inflight.delete(ctx.delivery);
        deliver(sub);
    }
});
container.on('sender_close', ctx => ctx.sender.subscription && ctx.sender.subscription.link === ctx.sender && requeue(ctx.sender.subscription));
container.on('disconnected', ctx => {
    for (const sub of subscriptions.values()) {
        if (sub.link && sub.link.connection === ctx.connection) requeue(sub);
    }
});
container.on('error', e => console.error('stand-in:', e.message || e));
container.listen({
    transport: 'tls', host: amqpHost, port: amqpPort,
    key: fs.readFileSync(path.join(certDir, 'key.pem')), cert: fs.readFileSync(path.join(certDir, 'cert.pem'))
});
